namespace AntennaCore.Expressions;

/// <summary>Error de evaluación de una expresión o de los parámetros del documento.</summary>
public class ExpressionException : Exception
{
    /// <summary>
    /// ParameterScope rebuilds this with "name: " in front as the error passes up through each
    /// name.
    /// </summary>
    public ExpressionException(string message)
        : base(message)
    {
    }
}
