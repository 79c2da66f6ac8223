/*
 * Appends error entries to a per-day log file under IAppDataPaths.PastaLogs. Both Log overloads go
 * through MontarLinha, which builds a timestamped entry tagged with a context, and then Escrever,
 * which appends it while holding this instance's lock.
 */
using System.Text;
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Logging;

/// <summary>Grava falhas técnicas do app em arquivo diário.</summary>
public sealed class FileDailyAppErrorLogger : IAppErrorLogger
{
    private readonly IAppDataPaths _paths;
    private readonly object _sync = new();

    public FileDailyAppErrorLogger(IAppDataPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public void Log(Exception exception, string? contexto = null)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Log(exception.Message, contexto, exception);
    }

    /// <inheritdoc />
    public void Log(string mensagem, string? contexto = null, Exception? exception = null)
    {
        // An entry with a blank message and no exception is dropped; the Exception overload always
        // passes an exception and so always writes.
        if (string.IsNullOrWhiteSpace(mensagem) && exception is null)
            return;

        string linha = MontarLinha(mensagem, contexto, exception);
        Escrever(linha);
    }

    /// <summary>
    /// The file name uses the local date as yyyy-MM-dd, so entries written after local midnight go
    /// into a new file.
    /// </summary>
    internal string CaminhoArquivoHoje(DateTime data) =>
        Path.Combine(_paths.PastaLogs, $"erro-{data:yyyy-MM-dd}.log");

    private void Escrever(string linha)
    {
        lock (_sync)
        {
            // The folder is created on each write, so deleting it between writes does no harm.
            Directory.CreateDirectory(_paths.PastaLogs);
            File.AppendAllText(CaminhoArquivoHoje(DateTime.Now), linha + Environment.NewLine, Encoding.UTF8);
        }
    }

    private static string MontarLinha(string mensagem, string? contexto, Exception? exception)
    {
        StringBuilder sb = new();
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        sb.Append(" [");
        sb.Append(string.IsNullOrWhiteSpace(contexto) ? "App" : contexto.Trim());
        sb.Append("] ");
        sb.Append(mensagem.Trim());

        if (exception is not null)
        {
            sb.AppendLine();
            // Appending the exception writes its ToString text, with type, message and stack
            // trace, so the entry spans several lines.
            sb.Append(exception);
        }

        return sb.ToString();
    }
}
