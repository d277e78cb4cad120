// Stand-in for RobotStudio's ABB.Robotics.Math (the host's math library): MathExpression and LogicExpression,
// parsed and evaluated by NCalc. Math: + - * / % ^ (power), parentheses, functions such as sqrt, sin, cos, atan2.
// Logic: and/or/not/xor (any case), && || ! ^, comparisons such as 3>=2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NCalc;
using NCalc.Handlers;

namespace ABB.Robotics.Math
{
    public class MathExpression
    {
        private readonly Expression expr;
        private readonly List<string> names;

        // A variable may be a dotted name such as Child.Value (the names an ExpressionBinding's sources give).
        public MathExpression(string expression)
        {
            expr = Calc.Parse(Regex.Replace(expression, @"(?<!\[)\b[A-Za-z_]\w*(\.[A-Za-z_]\w*)+", "[$0]").Replace("^", "**"), out names);
            IsValid = names != null && Calc.Try(expr, names, 1.0, r => r != null && Type.GetTypeCode(r.GetType()) >= TypeCode.SByte
                && Type.GetTypeCode(r.GetType()) <= TypeCode.Decimal);
        }

        // Syntax is valid and the value is a number once every variable has a value.
        public bool IsValid { get; }

        public IEnumerable<string> VariableNames => names ?? new List<string>();

        public void SetVariableValue(string name, double value) => expr.Parameters[name] = value;

        // Throws when the text is invalid or a variable has no value.
        public double Evaluate() => Convert.ToDouble(expr.Evaluate(), CultureInfo.InvariantCulture);
    }

    public class LogicExpression
    {
        private readonly Expression expr;
        private readonly List<string> names;

        public LogicExpression(string expression) : this(expression, false) { }

        // The meaning of the host's second argument is unknown; it does not change anything here.
        public LogicExpression(string expression, bool flag)
        {
            expr = Calc.Parse(Regex.Replace(expression, @"\bxor\b", "^", RegexOptions.IgnoreCase), out names);
            expr.EvaluateBinary += BooleanXor;
            IsValid = names != null && Calc.Try(expr, names, false, r => r is bool) && Calc.Try(expr, names, true, r => r is bool);
        }

        // Syntax is valid and the value is a boolean (checked with all variables false and all true).
        public bool IsValid { get; }

        public IEnumerable<string> VariableNames => names ?? new List<string>();

        public void SetVariableValue(string name, bool value) => expr.Parameters[name] = value;

        public bool Evaluate() => Convert.ToBoolean(expr.Evaluate(), CultureInfo.InvariantCulture);

        // NCalc's ^ is bitwise; on two booleans it is the logical exclusive or.
        private static void BooleanXor(BinaryEventArgs e)
        {
            if (e.BinaryExpression.Type == BinaryExpressionType.BitwiseXOr && e.LeftValue() is bool l && e.RightValue() is bool r)
                e.Result = l ^ r;
        }
    }

    internal static class Calc
    {
        // names is null when the text does not parse.
        internal static Expression Parse(string text, out List<string> names)
        {
            var expr = new Expression(text, CultureInfo.InvariantCulture) { Options = ExpressionOptions.IgnoreCaseAtBuiltInFunctions };
            names = null;
            try { if (!expr.HasErrors()) names = expr.GetParameterNames().Distinct().ToList(); }
            catch (Exception) { }
            return expr;
        }

        // Evaluates once with every variable set to value, then unbinds them again.
        internal static bool Try(Expression expr, List<string> names, object value, Func<object, bool> resultOk)
        {
            foreach (string n in names) expr.Parameters[n] = value;
            try { return resultOk(expr.Evaluate()); }
            catch (Exception) { return false; }
            finally { expr.Parameters.Clear(); }
        }
    }
}
