namespace RobotStudio.Services.Modeling
{
    /// <summary>
    /// Specifies error codes that are used in ModelingServices
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// An input parameter is illegal in terms that an IO connection is invalid.
        /// </summary>
        IllegalIOConnection,

        /// <summary>
        /// An input parameter is illegal in terms that a property binding is invalid.
        /// </summary>
        IllegalPropertyBinding,

        /// <summary>
        /// The component does not have a CodeBehind file.
        /// </summary>
        CodeBehindNotFound,

        /// <summary>
        /// The component's CodeBehind file was not loaded for some reason, for instance because
        /// it was located in a dll file.
        /// </summary>
        CodeBehindSkippedVerification,

        /// <summary>
        /// Executing the component's CodeBehind file caused an exception.
        /// </summary>
        CodeBehindException,

        /// <summary>
        /// Failed to create an IO connection.
        /// </summary>
        ConnectionFailed,

        /// <summary>
        /// Failed to create a property binding.
        /// </summary>
        BindingFailed,
    }

    /// <summary>
    /// Specifies how much information the modeling services' output messages will contain.
    /// Raising the verbosity will make the services execute slower since it generates more text
    /// output.
    /// </summary>
    public enum Verbosity
    {
        /// <summary>
        /// The services will not output anything except for error messages.
        /// </summary>
        Silent,

        /// <summary>
        /// Output minimum amount of progress messages, but are still fairly verbose.
        /// </summary>
        Minimum,

        /// <summary>
        /// Output the usual progress messages.
        /// </summary>
        Normal,

        /// <summary>
        /// Output a decent amount of progress messages.
        /// </summary>
        Medium,

        /// <summary>
        /// Output everything that happens while running the services.
        /// </summary>
        Full
    }
}
