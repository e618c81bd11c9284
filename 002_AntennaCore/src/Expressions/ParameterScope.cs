namespace AntennaCore.Expressions;

/// <summary>
/// Alcance de las expresiones de un ámbito: cada nombre se evalúa en el momento
/// en que se pide y el valor se queda; nada se vuelve a mirar más tarde.
/// </summary>
public sealed class ParameterScope
{
    /// <summary>
    /// For a duplicate key, the last expression given wins.
    /// </summary>
    private readonly Dictionary<string, string> _expressions;
    /// <summary>
    /// A value stays cached once computed and is never recomputed. Failures are not stored, so a
    /// failed name is evaluated again on the next Get.
    /// </summary>
    private readonly Dictionary<string, double> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the names on the current evaluation chain. Meeting one again means a cycle, e.g. a
    /// = b and b = a.
    /// </summary>
    private readonly HashSet<string> _evaluating = new(StringComparer.Ordinal);

    public ParameterScope(IEnumerable<KeyValuePair<string, string>> expressions)
    {
        _expressions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> kv in expressions)
        {
            _expressions[kv.Key] = kv.Value;
        }
    }

    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>
    /// Resuelve las variables que este ámbito no conoce; devuelve null si
    /// tampoco las conoce. Null en los ámbitos sin ese recurso.
    /// </summary>
    public Func<string, double?>? Computed { get; set; }

    public double Get(string name)
    {
        if (_values.TryGetValue(name, out double value))
        {
            return value;
        }

        if (!_expressions.TryGetValue(name, out string? expression))
        {
            // De fuera: el valor del otro lado, con la marca de haberse
            // visitado para cerrar los ciclos entre ámbitos.
            if (Computed is not null)
            {
                // Outside names are marked too, because Computed may read back into this scope; a
                // loop across scopes ends here instead of recursing.
                if (!_evaluating.Add(name))
                {
                    throw new ExpressionException($"Circular reference involving '{name}'");
                }

                try
                {
                    // A null result falls through to the unknown-name errors below. The mark is
                    // removed either way.
                    if (Computed(name) is double computed)
                    {
                        _values[name] = computed;
                        return computed;
                    }
                }
                finally
                {
                    _evaluating.Remove(name);
                }
            }

            if (name.StartsWith("this.", StringComparison.Ordinal))
            {
                throw new ExpressionException("'this' is the object of the row: it works in the fields of a shape, feed, via, hole or volume, not in a parameter");
            }

            throw new ExpressionException(name.Contains('.')
                ? $"Unknown field '{name}' (an object name and X, Y, Length, Width..., or Left, Right, Bottom, Top, SizeX, SizeY, EndX, EndY of a shape)"
                : $"Unknown parameter '{name}'");
        }

        // A name already being evaluated, reached again through its own expression, is a cycle.
        if (!_evaluating.Add(name))
        {
            throw new ExpressionException($"Circular reference involving '{name}'");
        }

        try
        {
            value = ExpressionEvaluator.Evaluate(expression, this.Get);
        }
        catch (ExpressionException error) when (!error.Message.StartsWith(name + ":", StringComparison.Ordinal))
        {
            throw new ExpressionException($"{name}: {error.Message}");
        }
        finally
        {
            // Unmarking on failure stops a later Get of the same name from reporting a false
            // cycle.
            _evaluating.Remove(name);
        }

        _values[name] = value;
        return value;
    }

    /// <summary>
    /// Evalúa todos los nombres. Un parámetro que no se pueda evaluar no tumba a
    /// los demás: vuelve con el motivo, para que el panel lo enseñe fila a fila.
    /// </summary>
    public Dictionary<string, string?> EvaluateAll()
    {
        return this.EvaluateAll([.. _expressions.Keys]);
    }

    /// <summary>
    /// Evalúa solo estos nombres (y lo que necesiten, encadenado) y devuelve el
    /// motivo de cada uno que falle.
    /// </summary>
    public Dictionary<string, string?> EvaluateAll(IEnumerable<string> names)
    {
        Dictionary<string, string?> errors = new(StringComparer.Ordinal);
        foreach (string name in names)
        {
            try
            {
                // Dependencies are evaluated and cached along the way, but only the listed names
                // get entries. The result holds failures only; a missing key means success.
                _ = this.Get(name);
            }
            catch (ExpressionException error)
            {
                errors[name] = error.Message;
            }
        }

        return errors;
    }

    public double Eval(string expression)
    {
        // The expression itself is not cached, but the names it reads are.
        return ExpressionEvaluator.Evaluate(expression, this.Get);
    }
}
