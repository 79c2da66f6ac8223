using Veldatec.Nfse.Domain.Enums;
using Veldatec.Nfse.Domain.ValueObjects;

namespace Veldatec.Nfse.Tests.Comum;

public class DocumentoFederalTests
{
    [Theory]
    [InlineData("529.982.247-25", TipoPessoa.Fisica, "52998224725", "529.982.247-25")]
    [InlineData("11.222.333/0001-81", TipoPessoa.Juridica, "11222333000181", "11.222.333/0001-81")]
    [InlineData("11222333000181", TipoPessoa.Juridica, "11222333000181", "11.222.333/0001-81")]
    public void Aceita_cpf_e_cnpj_validos_com_ou_sem_pontuacao(string entrada, TipoPessoa tipo, string numero, string formatado)
    {
        var doc = DocumentoFederal.Criar(entrada);

        Assert.Equal(tipo, doc.Tipo);
        Assert.Equal(numero, doc.Numero);
        Assert.Equal(formatado, doc.Formatado());
    }

    [Theory]
    [InlineData("529.982.247-24")]      // segundo dígito errado
    [InlineData("11.222.333/0001-80")]  // segundo dígito errado
    [InlineData("11.222.333/0001-91")]  // primeiro dígito errado
    [InlineData("111.111.111-11")]      // dígitos repetidos
    [InlineData("12345")]               // tamanho
    [InlineData("")]
    public void Recusa_documento_invalido_com_mensagem(string entrada)
    {
        var ex = Assert.Throws<ArgumentException>(() => DocumentoFederal.Criar(entrada));
        Assert.Matches("CPF|CNPJ", ex.Message);
    }
}
