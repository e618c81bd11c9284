using System.Globalization;

namespace AntennaCore.Expressions;

/// <summary>
/// Evalúa expresiones aritméticas para parámetros y campos del documento, con
/// variables externas, funciones y constantes. Se evalúan en el momento; nada se
/// vuelve a mirar más tarde.
/// </summary>
/// <remarks>
/// Los números admiten una unidad de longitud pegada (2.54mm) y los corchetes
/// agrupan igual que los paréntesis, así que 2*[45mm+1.5in] funciona igual que
/// 2*(45mm+1.5in). La coma decimal también se acepta
/// (<c>(1,875in+4,511mm)/2</c>), salvo dentro de los argumentos de una función,
/// donde la coma los separa.
/// </remarks>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Expresión → número. <paramref name="resolveVariable"/> resuelve las
    /// variables que el motor no conoce; si no sabe resolver alguna, debe lanzar
    /// <see cref="ExpressionException"/>.
    /// </summary>
    public static double Evaluate(string expression, Func<string, double> resolveVariable)
    {
        // Blank input is rejected here so the message says the expression is empty, not
        // "Unexpected end".
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new ExpressionException("Empty expression");
        }

        Parser parser = new(expression, resolveVariable);
        double value = parser.ParseExpression();
        // Without this check, trailing text would be silently dropped: "2 3" would give 2.
        parser.ExpectEnd();
        return value;
    }

    /// <summary>
    /// Constantes del lenguaje: pi, eps y c0.
    /// </summary>
    internal static readonly Dictionary<string, double> Constants = new(StringComparer.Ordinal)
    {
        ["pi"] = Math.PI,
        ["eps"] = 2.220446049250313E-16,
        ["c0"] = 299792458.0,
    };

    /// <summary>
    /// Funciones del lenguaje. min y max admiten varios argumentos; el resto, uno
    /// (atan2 y mod, dos). sind, cosd y tand trabajan en grados.
    /// </summary>
    internal static readonly Dictionary<string, Func<double[], double>> Functions = new(StringComparer.Ordinal)
    {
        ["sin"] = (a) => Math.Sin(a[0]),
        ["cos"] = (a) => Math.Cos(a[0]),
        ["tan"] = (a) => Math.Tan(a[0]),
        ["sind"] = (a) => Math.Sin((a[0] * Math.PI) / 180.0),
        ["cosd"] = (a) => Math.Cos((a[0] * Math.PI) / 180.0),
        ["tand"] = (a) => Math.Tan((a[0] * Math.PI) / 180.0),
        ["asin"] = (a) => Math.Asin(a[0]),
        ["acos"] = (a) => Math.Acos(a[0]),
        ["atan"] = (a) => Math.Atan(a[0]),
        ["atan2"] = (a) => Math.Atan2(a[0], a[1]),
        ["sqrt"] = (a) => Math.Sqrt(a[0]),
        ["abs"] = (a) => Math.Abs(a[0]),
        ["exp"] = (a) => Math.Exp(a[0]),
        ["log"] = (a) => Math.Log(a[0]),
        ["log10"] = (a) => Math.Log10(a[0]),
        ["round"] = (a) => Math.Round(a[0], MidpointRounding.AwayFromZero),
        ["floor"] = (a) => Math.Floor(a[0]),
        ["ceil"] = (a) => Math.Ceiling(a[0]),
        ["mod"] = (a) => a[0] - (Math.Floor(a[0] / a[1]) * a[1]),
        ["min"] = (a) => a.Min(),
        ["max"] = (a) => a.Max(),
    };

    /// <summary>
    /// Final de un identificador (letras, dígitos y guiones bajos) empezando en
    /// <paramref name="i"/>; un punto y una letra tras él siguen en el mismo,
    /// para nombrar campos: <c>Patch1.Width</c>.
    /// </summary>
    private static int IdentifierEnd(string text, int i)
    {
        // Only one dotted part is joined, so "A.B.C" ends after "A.B". A dot followed by a digit
        // never joins, so "x.5" stops at "x".
        static bool Part(char c) => char.IsLetterOrDigit(c) || c == '_';
        while (i < text.Length && Part(text[i]))
        {
            i++;
        }

        if (i + 1 < text.Length && text[i] == '.' && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
        {
            i++;
            while (i < text.Length && Part(text[i]))
            {
                i++;
            }
        }

        return i;
    }

    /// <summary>
    /// Las variables que una expresión necesita leer. Las unidades de los
    /// números no cuentan, y las llamadas a funciones del lenguaje y las
    /// constantes tampoco son variables. Cada una, en el orden en que aparece,
    /// una sola vez.
    /// </summary>
    public static IReadOnlyList<string> GetVariables(string expression)
    {
        List<string> names = [];
        int i = 0;
        while (i < expression.Length)
        {
            char c = expression[i];
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                i = IdentifierEnd(expression, i);
                string name = expression[start..i];
                int j = i;
                while (j < expression.Length && char.IsWhiteSpace(expression[j]))
                {
                    j++;
                }

                // A function name counts as a call only when '(' follows, as in ParsePrimary. A
                // bare "min" is reported as a variable; constants never are.
                bool isCall = j < expression.Length && expression[j] == '(';
                if (!(isCall && Functions.ContainsKey(name)) && !Constants.ContainsKey(name) && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
            else if (char.IsDigit(c) || c == '.')
            {
                // Numbers are skipped whole so that an exponent "e" or a unit suffix is not
                // reported as a variable.
                i++;
                while (i < expression.Length && (char.IsDigit(expression[i]) || expression[i] == '.'))
                {
                    i++;
                }

                if (i < expression.Length && (expression[i] == 'e' || expression[i] == 'E'))
                {
                    int k = i + 1;
                    if (k < expression.Length && (expression[k] == '+' || expression[k] == '-'))
                    {
                        k++;
                    }

                    if (k < expression.Length && char.IsDigit(expression[k]))
                    {
                        i = k;
                        while (i < expression.Length && char.IsDigit(expression[i]))
                        {
                            i++;
                        }
                    }
                }

                // If no unit is found, i stays put, so any letters after the number are scanned
                // next as an identifier.
                int end = UnitAfter(expression, i, out _);
                if (end > 0)
                {
                    i = end;
                }
            }
            else
            {
                i++;
            }
        }

        return names;
    }

    /// <summary>
    /// La unidad de longitud que ponga en <paramref name="pos"/> (tras espacios
    /// opcionales), con su factor a milímetros en <paramref name="mmPerUnit"/>;
    /// devuelve dónde acaba, o 0 si no hay unidad (también si la palabra sigue
    /// con dígitos o guion bajo).
    /// </summary>
    private static int UnitAfter(string text, int pos, out double mmPerUnit)
    {
        mmPerUnit = 0;
        int i = pos;
        // Only plain spaces may sit between a number and its unit: "2 mm" works, a tab does not.
        while (i < text.Length && text[i] == ' ')
        {
            i++;
        }

        int wordEnd = i;
        while (wordEnd < text.Length && char.IsLetter(text[wordEnd]))
        {
            wordEnd++;
        }

        // A word that runs on into digits or '_' is an identifier, not a unit: "2 mm_1" leaves
        // "mm_1" alone.
        if (wordEnd == i || (wordEnd < text.Length && (char.IsDigit(text[wordEnd]) || text[wordEnd] == '_')))
        {
            return 0;
        }

        return Model.LengthUnits.TryFactorOfSuffix(text[i..wordEnd], out mmPerUnit)
            ? wordEnd
            : 0;
    }

    /// <summary>Descenso recursivo: expresión → término → potencia → factor.</summary>
    private sealed class Parser
    {
        private readonly string text;
        private readonly Func<string, double> resolve;
        private int _pos;
        private int _funcDepth;

        public Parser(string text, Func<string, double> resolve)
        {
            this.text = text;
            this.resolve = resolve;
        }

        public void ExpectEnd()
        {
            this.SkipWs();
            if (_pos < this.text.Length)
            {
                // Positions in messages are 1-based.
                throw new ExpressionException($"Unexpected '{this.text[_pos]}' at position {_pos + 1} in \"{this.text}\"");
            }
        }

        public double ParseExpression()
        {
            // Binary '+' and '-' use Match, not MatchOp, so ".+" and ".-" are not operators.
            double value = this.ParseTerm();
            for (;;)
            {
                this.SkipWs();
                if (this.Match('+'))
                {
                    value += this.ParseTerm();
                }
                else if (this.Match('-'))
                {
                    value -= this.ParseTerm();
                }
                else
                {
                    break;
                }
            }

            return value;
        }

        private double ParseTerm()
        {
            double value = this.ParseUnary();
            for (;;)
            {
                this.SkipWs();
                if (this.MatchOp('*'))
                {
                    value *= this.ParseUnary();
                }
                else if (this.MatchOp('/'))
                {
                    value /= this.ParseUnary();
                }
                else
                {
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Unary minus is looser than '^': -2^2 = -(2^2) = -4. It can follow any operator: 2*-3 =
        /// -6.
        /// </summary>
        private double ParseUnary()
        {
            this.SkipWs();
            if (this.Match('-'))
            {
                return -this.ParseUnary();
            }

            if (this.Match('+'))
            {
                return this.ParseUnary();
            }

            return this.ParsePower();
        }

        private double ParsePower()
        {
            double value = this.ParsePrimary();
            this.SkipWs();
            if (this.MatchOp('^'))
            {
                // The exponent is read with ParseUnary, so '^' is right-associative and takes a
                // sign: 2^3^2 = 2^9 = 512 and 2^-1 = 0.5.
                double exponent = this.ParseUnary();
                return Math.Pow(value, exponent);
            }

            return value;
        }

        private double ParsePrimary()
        {
            this.SkipWs();
            if (_pos >= this.text.Length)
            {
                throw new ExpressionException($"Unexpected end of \"{this.text}\"");
            }

            char c = this.text[_pos];
            if (c == '(' || c == '[')
            {
                // A bracket must be closed by the same kind, so "(1]" fails.
                char close = c == '(' ? ')' : ']';
                _pos++;
                double value = this.ParseExpression();
                this.SkipWs();
                if (!this.Match(close))
                {
                    throw new ExpressionException($"Missing '{close}' in \"{this.text}\"");
                }

                return value;
            }

            // A leading dot starts a number only before a digit: ".5" is 0.5.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < this.text.Length && char.IsDigit(this.text[_pos + 1])))
            {
                return this.ParseNumber();
            }

            if (char.IsLetter(c) || c == '_')
            {
                int start = _pos;
                _pos = ExpressionEvaluator.IdentifierEnd(this.text, _pos);
                string name = this.text[start.._pos];
                this.SkipWs();
                // A name is looked up as a function only when '(' follows. Without it, it falls
                // through to constants and then to the resolver, so a parameter may share a
                // function's name.
                if (_pos < this.text.Length && this.text[_pos] == '(' && Functions.TryGetValue(name, out var builtIn))
                {
                    _pos++;
                    List<double> args = [];
                    this.SkipWs();
                    if (!this.Match(')'))
                    {
                        // While inside any function's arguments, however deeply nested, commas
                        // always separate arguments.
                        _funcDepth++;
                        try
                        {
                            do
                            {
                                args.Add(this.ParseExpression());
                                this.SkipWs();
                            }
                            while (this.Match(','));
                        }
                        finally
                        {
                            // The depth is restored even when an argument throws.
                            _funcDepth--;
                        }

                        if (!this.Match(')'))
                        {
                            throw new ExpressionException($"Missing ')' after arguments of {name}");
                        }
                    }

                    // "f()" is rejected here because every function reads at least a[0].
                    if (args.Count == 0)
                    {
                        throw new ExpressionException($"{name}() needs arguments");
                    }

                    if (name is "atan2" or "mod" && args.Count < 2)
                    {
                        throw new ExpressionException($"{name}() takes 2 arguments, got {args.Count}");
                    }

                    return builtIn([.. args]);
                }

                if (Constants.TryGetValue(name, out var constant))
                {
                    return constant;
                }

                return resolve(name);
            }

            throw new ExpressionException($"Unexpected '{c}' at position {_pos + 1} in \"{this.text}\"");
        }

        /// <summary>True si la coma en curso separa decimales en lugar de argumentos.</summary>
        private bool IsDecimalComma()
        {
            // A comma is read as a decimal only between two digits and outside function arguments.
            // "1,875in" is 1.875 in, but "max(1,5)" takes two arguments, 1 and 5.
            return _funcDepth == 0
                && this.text[_pos] == ','
                && _pos > 0
                && char.IsDigit(this.text[_pos - 1])
                && _pos + 1 < this.text.Length
                && char.IsDigit(this.text[_pos + 1]);
        }

        private double ParseNumber()
        {
            int start = _pos;
            bool commaDecimals = false; // marca solo si hizo falta leer la coma así
            // The loop accepts several dots. "1.2.3" fails in TryParse below as an invalid number.
            while (_pos < this.text.Length && (char.IsDigit(this.text[_pos]) || this.text[_pos] == '.' || this.IsDecimalComma()))
            {
                // Un punto seguido de un operador o de ^ no pertenece al número.
                if (this.text[_pos] == '.' && _pos + 1 < this.text.Length && "*/^".Contains(this.text[_pos + 1]))
                {
                    break;
                }

                if (this.text[_pos] == ',')
                {
                    commaDecimals = true;
                }

                _pos++;
            }

            // An 'e' is taken as an exponent only when digits follow, with an optional sign. "2e3"
            // is 2000; in "2e" the 'e' is left for later.
            if (_pos < this.text.Length && (this.text[_pos] == 'e' || this.text[_pos] == 'E'))
            {
                int ePos = _pos + 1;
                if (ePos < this.text.Length && (this.text[ePos] == '+' || this.text[ePos] == '-'))
                {
                    ePos++;
                }

                if (ePos < this.text.Length && char.IsDigit(this.text[ePos]))
                {
                    _pos = ePos;
                    while (_pos < this.text.Length && char.IsDigit(this.text[_pos]))
                    {
                        _pos++;
                    }
                }
            }

            string token = this.text[start.._pos];
            if (commaDecimals)
            {
                token = token.Replace(',', '.');
            }

            // InvariantCulture keeps '.' as the decimal point whatever the machine locale is.
            // Float allows the exponent read above.
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                throw new ExpressionException($"Invalid number '{token}'");
            }

            // Unidad de longitud opcional escrita al lado: 2.54mm.
            int unitEnd = ExpressionEvaluator.UnitAfter(this.text, _pos, out double factor);
            if (unitEnd > 0)
            {
                _pos = unitEnd;
                // With a suffix, the value is in millimetres. A bare number gets no factor.
                value *= factor;
            }

            return value;
        }

        /// <summary>Operador literal, o también su forma con punto delante (".*" "./" ".^").</summary>
        private bool MatchOp(char op)
        {
            // ParseNumber stops before a '.' that precedes '*', '/' or '^', so "2.*3" reads as 2
            // .* 3 = 6.
            if (_pos < this.text.Length && this.text[_pos] == op)
            {
                _pos++;
                return true;
            }

            if (_pos + 1 < this.text.Length && this.text[_pos] == '.' && this.text[_pos + 1] == op)
            {
                _pos += 2;
                return true;
            }

            return false;
        }

        private bool Match(char c)
        {
            if (_pos < this.text.Length && this.text[_pos] == c)
            {
                _pos++;
                return true;
            }

            return false;
        }

        private void SkipWs()
        {
            while (_pos < this.text.Length && char.IsWhiteSpace(this.text[_pos]))
            {
                _pos++;
            }
        }
    }
}
