/*
 * Applies a chain of substring calls to a value. Each call takes a start and an optional end
 * index, both computed from numbers and the original length.
 */
using System;
using System.Text.RegularExpressions;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    /// <summary>
    /// 解析脚本：对变量（如 v）依次执行 substring 截取，
    /// 如 v.substring(2).substring(0,5)、v.substring(0,length()-3)；length() 为变量原值的长度
    /// </summary>
    public static class ParsingScriptAccessor
    {
        /// <summary>
        /// \G anchors the match at the current position, and the lazy arguments must be followed by
        /// a dot or the end. So in substring(0,length()-3) the arguments run to the last
        /// parenthesis.
        /// </summary>
        private static readonly Regex Call = new Regex(@"\G\.substring\((.*?)\)(?=\.|$)");

        public static string Execute(string name, string value, string script)
        {
            script = (script ?? "").Trim();
            if (!script.StartsWith(name))
            {
                throw new FormatException("脚本须以变量 " + name + " 开头：" + script);
            }
            string result = value ?? "";
            // length() stays the original length after cuts. On a 10-character value,
            // v.substring(2).substring(0,length()) asks for 10 characters of 8, and Substring
            // throws.
            int length = result.Length;
            int position = name.Length;
            while (position < script.Length)
            {
                Match match = Call.Match(script, position);
                if (!match.Success)
                {
                    throw new FormatException("无法解析脚本：" + script.Substring(position));
                }
                string[] args = match.Groups[1].Value.Split(',');
                int start = Evaluate(args[0], length);
                // The second argument is an end index: on "ABCDEFGHIJ", substring(2) gives
                // "CDEFGHIJ", and then substring(0,5) gives "CDEFG".
                result = args.Length > 1 ? result.Substring(start, Evaluate(args[1], length) - start) : result.Substring(start);
                position += match.Length;
            }
            return result;
        }

        /// <summary>
        /// 计算整数表达式：整数或 length()，以 + - 连接
        /// </summary>
        private static int Evaluate(string expression, int length)
        {
            int sum = 0;
            // Spaces are removed and signed terms summed, so length()-3 on length 10 gives 7.
            foreach (Match term in Regex.Matches(expression.Replace(" ", ""), @"([+-]?)(length\(\)|\d+)"))
            {
                int number = term.Groups[2].Value == "length()" ? length : int.Parse(term.Groups[2].Value);
                sum += term.Groups[1].Value == "-" ? -number : number;
            }
            return sum;
        }
    }
}
