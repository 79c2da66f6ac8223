namespace Veldatec.Nfse.Application.Common;

/// <summary>
/// Outcome of an operation whose failure is expected; Erro carries the message shown to the user.
/// </summary>
public class Result
{
    protected Result(bool sucesso, string? erro)
    {
        Sucesso = sucesso;
        Erro = erro;
    }

    public bool Sucesso { get; }
    public string? Erro { get; }

    public static Result Ok() => new(true, null);
    public static Result Fail(string erro) => new(false, erro);
    public static Result<T> Ok<T>(T valor) => new(true, valor, null);
    public static Result<T> Fail<T>(string erro) => new(false, default, erro);
}

/// <summary>
/// Valor is set only when Sucesso is true.
/// </summary>
public sealed class Result<T> : Result
{
    internal Result(bool sucesso, T? valor, string? erro) : base(sucesso, erro) => Valor = valor;

    public T? Valor { get; }
}
