/*
 * Two Log overloads: one starts from an exception with optional context, the other from a message
 * with optional exception.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface IAppErrorLogger
{
    void Log(Exception exception, string? contexto = null);
    void Log(string mensagem, string? contexto = null, Exception? exception = null);
}
