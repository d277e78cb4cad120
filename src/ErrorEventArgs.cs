/*
 * Carries the details of one failure reported by the modeling code: the project object involved,
 * an error code, extra message strings, and either the caught exception or the validation result.
 * The three internal constructors differ only in which optional detail they fill, leaving the
 * other null. The private setters mean the values never change after construction.
 */
using System;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling
{
    public class ErrorEventArgs : EventArgs
    {
        #region Constructors
        internal ErrorEventArgs(ProjectObject obj, ErrorCode errorCode, params string[] strings) 
        { 
            this.Object = obj;
            this.ErrorCode = errorCode;
            // A call that lists no extra strings stores an empty array here, not null.
            this.Strings = strings; 
        }

        internal ErrorEventArgs(ProjectObject obj, ErrorCode errorCode, Exception ex, params string[] strings)
        { 
            this.Object = obj;
            this.ErrorCode = errorCode;
            this.Exception = ex;
            this.Strings = strings; 
        }

        internal ErrorEventArgs(ProjectObject obj, ErrorCode errorCode, ValueValidationInfo res, params string[] strings)
        { 
            this.Object = obj;
            this.ErrorCode = errorCode;
            this.ValidationInfo = res;
            this.Strings = strings; 
        }
        #endregion
        #region Properties
        public ProjectObject Object { get; private set; }
        public ErrorCode ErrorCode { get; private set; }
        public string[] Strings { get; private set; }
        public Exception Exception { get; private set; }
        public ValueValidationInfo ValidationInfo { get; private set; }
        #endregion
    }
}
