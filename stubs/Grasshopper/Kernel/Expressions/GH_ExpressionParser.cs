// Stand-in for the host's expression evaluator (Grasshopper.Kernel.Expressions): numeric expressions with variables.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Grasshopper.Kernel.Expressions
{
    /// <summary>Evaluates + - * / ^ %, comparisons, parentheses, functions and named variables over doubles.</summary>
    public class GH_ExpressionParser
    {
        private readonly Dictionary<string, double> _variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private string _text;
        private int _pos;

        private static readonly Dictionary<string, Func<double[], double>> Functions = new Dictionary<string, Func<double[], double>>(StringComparer.OrdinalIgnoreCase)
        {
            ["sin"] = a => Math.Sin(a[0]), ["cos"] = a => Math.Cos(a[0]), ["tan"] = a => Math.Tan(a[0]),
            ["asin"] = a => Math.Asin(a[0]), ["acos"] = a => Math.Acos(a[0]), ["atan"] = a => a.Length > 1 ? Math.Atan2(a[0], a[1]) : Math.Atan(a[0]),
            ["sqrt"] = a => Math.Sqrt(a[0]), ["abs"] = a => Math.Abs(a[0]), ["exp"] = a => Math.Exp(a[0]),
            ["ln"] = a => Math.Log(a[0]), ["log"] = a => Math.Log10(a[0]), ["floor"] = a => Math.Floor(a[0]),
            ["ceiling"] = a => Math.Ceiling(a[0]), ["round"] = a => Math.Round(a[0]), ["sign"] = a => Math.Sign(a[0]),
            ["min"] = a => Math.Min(a[0], a[1]), ["max"] = a => Math.Max(a[0], a[1]), ["pow"] = a => Math.Pow(a[0], a[1]),
        };

        private static readonly Dictionary<string, double> Constants = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["pi"] = Math.PI, ["e"] = Math.E, ["true"] = 1, ["false"] = 0,
        };

        public void SetVariable(string name, double value) => _variables[name] = value;

        /// <summary>
        /// This stub returns a plain double, while Grasshopper's expression parser returns its
        /// result wrapped in a GH_Variant.
        /// </summary>
        public double Evaluate(string expression)
        {
            _text = expression ?? "";
            _pos = 0;
            double value = Comparison();
            SkipSpace();
            if (_pos < _text.Length) throw new FormatException($"Unexpected '{_text[_pos]}' at position {_pos}");
            return value;
        }

        private double Comparison()
        {
            double left = Sum();
            while (true)
            {
                SkipSpace();
                string op = Peek("<=") ? "<=" : Peek(">=") ? ">=" : Peek("!=") ? "!=" : Peek("=") ? "=" : Peek("<") ? "<" : Peek(">") ? ">" : null;
                if (op == null) return left;
                _pos += op.Length;
                double right = Sum();
                bool r = op == "<=" ? left <= right : op == ">=" ? left >= right : op == "!=" ? left != right : op == "=" ? left == right : op == "<" ? left < right : left > right;
                left = r ? 1 : 0;
            }
        }

        private double Sum()
        {
            double value = Product();
            while (true)
            {
                SkipSpace();
                if (Accept('+')) value += Product();
                else if (Accept('-')) value -= Product();
                else return value;
            }
        }

        private double Product()
        {
            double value = Power();
            while (true)
            {
                SkipSpace();
                if (Accept('*')) value *= Power();
                else if (Accept('/')) value /= Power();
                else if (Accept('%')) value %= Power();
                else return value;
            }
        }

        private double Power()
        {
            double value = Unary();
            SkipSpace();
            return Accept('^') ? Math.Pow(value, Power()) : value;
        }

        private double Unary()
        {
            SkipSpace();
            if (Accept('-')) return -Unary();
            if (Accept('+')) return Unary();
            return Primary();
        }

        private double Primary()
        {
            SkipSpace();
            if (Accept('('))
            {
                double value = Comparison();
                Expect(')');
                return value;
            }
            int start = _pos;
            if (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
            {
                while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.')) _pos++;
                if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E') && _pos + 1 < _text.Length && (char.IsDigit(_text[_pos + 1]) || _text[_pos + 1] == '-' || _text[_pos + 1] == '+'))
                {
                    _pos += 2;
                    while (_pos < _text.Length && char.IsDigit(_text[_pos])) _pos++;
                }
                return double.Parse(_text.Substring(start, _pos - start), CultureInfo.InvariantCulture);
            }
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_')) _pos++;
            if (start == _pos) throw new FormatException(_pos < _text.Length ? $"Unexpected '{_text[_pos]}' at position {_pos}" : "Unexpected end of expression");
            string name = _text.Substring(start, _pos - start);
            SkipSpace();
            if (Accept('('))
            {
                if (!Functions.TryGetValue(name, out var function)) throw new FormatException($"Unknown function '{name}'");
                var args = new List<double>();
                SkipSpace();
                if (!Accept(')'))
                {
                    do args.Add(Comparison()); while (Accept(','));
                    Expect(')');
                }
                return function(args.ToArray());
            }
            if (_variables.TryGetValue(name, out var variable)) return variable;
            if (Constants.TryGetValue(name, out var constant)) return constant;
            throw new FormatException($"Unknown variable '{name}'");
        }

        private void SkipSpace() { while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++; }
        private bool Peek(string s) => string.CompareOrdinal(_text, _pos, s, 0, s.Length) == 0;
        private bool Accept(char c) { SkipSpace(); if (_pos < _text.Length && _text[_pos] == c) { _pos++; return true; } return false; }
        private void Expect(char c) { if (!Accept(c)) throw new FormatException($"Expected '{c}' at position {_pos}"); }
    }
}
