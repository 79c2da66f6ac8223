/*
 * Decides the customer's license situation and enforces the activation and quota rules that depend
 * on it. ObterStatus is the single source of status. A reserved support login skips every check, a
 * stored key is verified and compared with today's date, and with no key the result comes from the
 * first-login instant kept by the trial clock store. Ativar verifies and saves a key only for an
 * Admin. The two Garantir methods call ObterStatus again on each check, so a key saved by Ativar
 * takes effect on the next call without any cached state.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Licensing;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Services;

/// <summary>
/// Regras de licenciamento: avaliação Starter de 15 dias a partir do primeiro login;
/// a chave de licença define o plano e as cotas. Usuários de suporte ignoram toda a trava.
/// </summary>
public class LicenseAppService
{
    /// <summary>Quantidade de dias da avaliação gratuita.</summary>
    public const int DiasAvaliacao = 15;

    private readonly ILicenseStore _store;
    private readonly ILicenseVerifier _verifier;
    private readonly ITrialClockStore _trialClock;
    private readonly ICurrentUser _currentUser;

    public LicenseAppService(ILicenseStore store, ILicenseVerifier verifier, ITrialClockStore trialClock, ICurrentUser currentUser)
    {
        _store = store;
        _verifier = verifier;
        _trialClock = trialClock;
        _currentUser = currentUser;
    }

    /// <summary>Situação atual da licença/avaliação do cliente, para a UI e para as travas de negócio.</summary>
    public LicenseStatusDto ObterStatus()
    {
        // Reserved logins get a fixed Valida status that expires ten years ahead, with 999
        // operators and 0 providers. GarantirCotaPrestadores reads 0 as unlimited, and these
        // logins never reach the key or trial checks.
        if (SuperUsuario.EhLoginReservado(_currentUser.Login))
        {
            return new LicenseStatusDto(LicenseSituacao.Valida, "Acesso interno VELDATEC (suporte).", "VELDATEC Soluções Ltda", null,
                DateOnly.FromDateTime(DateTime.Today.AddYears(10)), null, false, "Suporte", 999, 0);
        }

        // Only an Admin is told it can activate, matching the role check in Ativar.
        var podeAtivar = _currentUser.Papel == PapelUsuario.Admin;
        var chave = _store.ObterChave();

        if (!string.IsNullOrWhiteSpace(chave))
        {
            // A stored key that fails verification gives Invalida and does not fall back to the
            // trial.
            if (!_verifier.TentarLer(chave, out var payload, out var erro) || payload is null)
            {
                return new LicenseStatusDto(LicenseSituacao.Invalida, erro ?? "Chave de licença inválida.",
                    null, null, null, null, podeAtivar, null, 1, 0);
            }

            var hoje = DateOnly.FromDateTime(DateTime.Today);
            var planoNome = LicensePlanos.Nome(payload.Plano);

            // Expiry is strict, so a key whose ValidaAte is today is still valid and gets dias
            // computed as 0 below.
            if (payload.ValidaAte < hoje)
            {
                return new LicenseStatusDto(LicenseSituacao.Expirada,
                    $"Licença {planoNome} vencida em {payload.ValidaAte:dd/MM/yyyy}.",
                    payload.Titular, payload.Cnpj, payload.ValidaAte, 0, podeAtivar, planoNome,
                    payload.QuantidadeOperadores, payload.QuantidadePrestadores);
            }

            var dias = payload.ValidaAte.DayNumber - hoje.DayNumber;
            var cota = DescreverCota(payload.QuantidadeOperadores, payload.QuantidadePrestadores);
            // The remaining-days count is shown only when 30 or fewer days are left; a ValidaAte
            // ten days from today yields "(10 dia(s))", while one forty days ahead shows only the
            // date.
            var mensagem = dias <= 30
                ? $"Plano {planoNome} válido até {payload.ValidaAte:dd/MM/yyyy} ({dias} dia(s)). {cota}"
                : $"Plano {planoNome} válido até {payload.ValidaAte:dd/MM/yyyy}. {cota}";
            return new LicenseStatusDto(LicenseSituacao.Valida, mensagem, payload.Titular, payload.Cnpj, payload.ValidaAte, dias, podeAtivar,
                planoNome, payload.QuantidadeOperadores, payload.QuantidadePrestadores);
        }

        return AvaliarTrial(podeAtivar);
    }

    /// <summary>Verifica e grava a chave ativada pelo Administrador.</summary>
    public Result Ativar(AtivarLicenseRequest request)
    {
        if (_currentUser.Papel != PapelUsuario.Admin)
        {
            return Result.Fail("Somente o administrador pode ativar a licença.");
        }

        if (string.IsNullOrWhiteSpace(request.Chave))
        {
            return Result.Fail("Informe a chave de licença.");
        }

        // Spaces and line breaks are stripped before verification so a key pasted across several
        // lines still parses, and this stripped form is what gets stored.
        var chave = Normalizar(request.Chave);
        if (!_verifier.TentarLer(chave, out var payload, out var erro) || payload is null)
        {
            return Result.Fail(erro ?? "Chave de licença inválida.");
        }

        var hoje = DateOnly.FromDateTime(DateTime.Today);
        // An already expired key is refused here, and ObterStatus repeats the date check on every
        // read because a saved key can lapse later.
        if (payload.ValidaAte < hoje)
        {
            return Result.Fail($"Esta licença já venceu em {payload.ValidaAte:dd/MM/yyyy}.");
        }

        _store.SalvarChave(chave);
        return Result.Ok();
    }

    /// <summary>Garante cota disponível antes de cadastrar um operador adicional.</summary>
    public Result GarantirCotaOperadores(int quantidadeApos)
    {
        // quantidadeApos is the operator count after the new one is added; with a 3-operator
        // quota, 3 passes and 4 fails. Operators have no unlimited value here.
        var status = ObterStatus();
        if (!status.EstaValida)
        {
            return Result.Fail("É necessária uma licença válida para cadastrar operadores.");
        }

        if (quantidadeApos > status.QuantidadeOperadores)
        {
            return Result.Fail($"O plano {status.NomePlano} permite {status.QuantidadeOperadores} operador(es). Solicite um upgrade à VELDATEC (contato@fornecedor.example).");
        }

        return Result.Ok();
    }

    /// <summary>Valida cota de prestadores antes do cadastro (0 = ilimitado).</summary>
    public Result GarantirCotaPrestadores(int quantidadeApos)
    {
        var status = ObterStatus();
        if (!status.EstaValida)
        {
            return Result.Fail("É necessária uma licença válida para cadastrar prestadores.");
        }

        // A provider quota of 0 or less means no limit, so the count is compared only when the
        // quota is positive.
        if (status.QuantidadePrestadores > 0 && quantidadeApos > status.QuantidadePrestadores)
        {
            return Result.Fail($"O plano {status.NomePlano} permite {status.QuantidadePrestadores} prestador(es). Solicite o plano Business à VELDATEC (contato@fornecedor.example).");
        }

        return Result.Ok();
    }

    /// <summary>
    /// Builds the Starter trial status from the stored first-login instant. Every outcome carries
    /// the Starter name and quotas from LicensePlanos, so the quota checks still have numbers to
    /// compare during and after the trial.
    /// </summary>
    private LicenseStatusDto AvaliarTrial(bool podeAtivar)
    {
        var nomePlano = LicensePlanos.Nome(LicensePlano.Starter);
        var (operadores, prestadores) = LicensePlanos.Cotas(LicensePlano.Starter);

        var primeiroLogin = _trialClock.ObterPrimeiroLoginUtc();
        // With no first login recorded, the trial has not started yet and is reported as Trial
        // with no end date or day count.
        if (primeiroLogin is null)
        {
            return new LicenseStatusDto(LicenseSituacao.Trial, "Nenhuma licença ativada. A avaliação de 15 dias começa no primeiro login (plano Starter).", null, null, null, null, podeAtivar,
                nomePlano, operadores, prestadores);
        }

        var agora = DateTimeOffset.UtcNow;
        var inicio = primeiroLogin.Value.ToUniversalTime();
        // A current time more than five minutes before the recorded start means the clock was
        // moved back, and the trial is ended at once. The five-minute margin lets small clock
        // differences through without ending the trial.
        if (agora + TimeSpan.FromMinutes(5) < inicio)
        {
            return new LicenseStatusDto(LicenseSituacao.TrialExpirado,
                "A avaliação foi encerrada porque o relógio do Windows foi alterado. Ative uma licença para continuar.",
                null, null, null, 0, podeAtivar, nomePlano, operadores, prestadores);
        }

        var fim = inicio.AddDays(DiasAvaliacao);
        // fimData is the UTC calendar date of the end and is used only for the message and the
        // DTO, not for the comparison below.
        var fimData = DateOnly.FromDateTime(fim.UtcDateTime);
        if (agora >= fim)
        {
            return new LicenseStatusDto(LicenseSituacao.TrialExpirado,
                $"A avaliação de {DiasAvaliacao} dias encerrou em {fimData:dd/MM/yyyy}. Ative uma licença Starter ou Business para continuar.",
                null, null, fimData, 0, podeAtivar, nomePlano, operadores, prestadores);
        }

        // Partial days round up, so 2 days and 3 hours left shows 3. Max keeps the count at 1 or
        // more while the end has not been reached.
        var dias = Math.Max(1, (int)Math.Ceiling((fim - agora).TotalDays));
        return new LicenseStatusDto(LicenseSituacao.Trial,
            $"Avaliação Starter: restam {dias} dia(s). {DescreverCota(operadores, prestadores)} Depois será necessário obter uma licença.", null, null, fimData, dias, podeAtivar,
            nomePlano, operadores, prestadores);
    }

    private static string DescreverCota(int operadores, int prestadores)
    {
        // Matches the unlimited rule in GarantirCotaPrestadores: a zero or negative provider quota
        // is worded as unlimited.
        if (prestadores <= 0)
        {
            return $"Até {operadores} operador(es) e prestadores ilimitados.";
        }

        return $"Até {operadores} operador(es) e {prestadores} prestador(es).";
    }

    /// <summary>Retira espaços e quebras de linha da chave informada.</summary>
    private static string Normalizar(string chave)
        => chave.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
}
