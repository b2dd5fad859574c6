// Stand-in for the tax authority's MDF-e web services (MDFeRecepcaoSinc, MDFeConsulta, MDFeRecepcaoEvento
// and MDFeRecepcao), served over HTTPS on 127.0.0.1:443 for the host names the program names (see
// stubs/iniciar.sh). It reads the SOAP body, checks the XML signature against the certificate in its
// KeyInfo, the access key and the environment, keeps each authorized manifest by key with its state
// (in memory) and answers in the services' reply layouts.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

class Sefaz
{
    const string Ns = "http://www.portalfiscal.inf.br/mdfe";
    const string VerAplic = "RS-SUBSTITUTO";

    /// <summary>State of each authorized manifest by key: 100 authorized, 101 cancelled, 132 closed.</summary>
    readonly ConcurrentDictionary<string, (int estado, string protocolo)> manifestos = new();
    long sequencia;

    public async Task<IResult> Atende(HttpContext ctx, string servico)
    {
        var soap = Documento(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
        var dados = (XmlElement)soap.GetElementsByTagName("mdfeDadosMsg")[0];
        int ambiente = ctx.Request.Host.Host == "mdfe.svrs.rs.gov.br" ? 1 : 2;
        string resposta, resultado;
        switch (servico)
        {
            case "MDFeRecepcaoSinc":
                resposta = Recepcao(Documento(await Descompacta(dados.InnerText)), ambiente);
                resultado = "mdfeRecepcaoResult";
                break;
            case "MDFeConsulta":
                resposta = Consulta(Documento(dados.InnerXml), ambiente);
                resultado = "mdfeConsultaMDFResult";
                break;
            case "MDFeRecepcaoEvento":
                resposta = Evento(Documento(dados.InnerXml), ambiente);
                resultado = "mdfeRecepcaoEventoResult";
                break;
            case "MDFeRecepcao":
                // Unlike the real asynchronous reception, which validates the lot and processes it
                // for a later query by receipt, this stub ignores the request body, keeps nothing
                // and only hands out a new receipt number with cStat 103.
                resposta = $"<retEnviMDFe xmlns=\"{Ns}\" versao=\"3.00\"><tpAmb>{ambiente}</tpAmb><cUF>43</cUF><verAplic>{VerAplic}</verAplic><cStat>103</cStat><xMotivo>Lote recebido com sucesso</xMotivo>"
                    + $"<infRec><nRec>43{NovoNumero()}</nRec><dhRecbto>{Agora()}</dhRecbto><tMed>1</tMed></infRec></retEnviMDFe>";
                resultado = "mdfeRecepcaoLoteResult";
                break;
            default:
                return Results.NotFound();
        }
        // The request's mdfeCabecMsg header, when it has one, goes back in the reply, and the result
        // takes the namespace the request gave mdfeDadosMsg (Mono's WCF client sends it with none).
        string cabecalho = soap.GetElementsByTagName("mdfeCabecMsg")[0]?.OuterXml;
        return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">"
            + (cabecalho == null ? "" : "<soap12:Header>" + cabecalho + "</soap12:Header>") + "<soap12:Body>"
            + $"<{resultado} xmlns=\"{dados.NamespaceURI}\">{resposta}</{resultado}></soap12:Body></soap12:Envelope>", "application/soap+xml; charset=utf-8");
    }

    static async Task<string> Descompacta(string base64)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress);
        return await new StreamReader(gzip).ReadToEndAsync();
    }

    static XmlDocument Documento(string xml)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        return doc;
    }

    static string Agora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    string NovoNumero() => (Interlocked.Increment(ref sequencia) + 943000000000000).ToString();

    static string Texto(XmlDocument doc, string tag) => doc.GetElementsByTagName(tag, Ns)[0]?.InnerText;

    /// <summary>
    /// Checks the signature of the element named alvo: its reference must be that element's Id and the
    /// signature must verify with the certificate in KeyInfo. Returns the rejection, or null; digest
    /// gets the reference's DigestValue.
    /// </summary>
    static string Assinatura(XmlDocument doc, string alvo, out string digest)
    {
        digest = null;
        var elemento = (XmlElement)doc.GetElementsByTagName(alvo, Ns)[0];
        var assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
        if (elemento == null || assinatura == null)
            return "225|Rejeição: Falha no Schema XML do MDF-e";
        var signed = new SignedXml(doc);
        signed.LoadXml(assinatura);
        var referencia = (Reference)signed.SignedInfo.References[0];
        if (referencia.Uri != "#" + elemento.GetAttribute("Id"))
            return "298|Rejeição: Assinatura difere do padrão do Projeto";
        var certificado = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
        // Passing true checks only the signature value against the certificate in KeyInfo, so any
        // self-made certificate passes. The real service also rejects certificates that are
        // expired or not issued under the Brazilian public key chain.
        if (certificado == null || !signed.CheckSignature(certificado, true))
            return "297|Rejeição: Assinatura difere do calculado";
        digest = Convert.ToBase64String(referencia.DigestValue);
        return null;
    }

    /// <summary>A 44-digit key with its check digit (modulo 11, weights 2 to 9 from the right).</summary>
    static bool ChaveValida(string chave)
    {
        if (chave == null || chave.Length != 44 || !chave.All(char.IsDigit))
            return false;
        int soma = 0, peso = 2;
        for (int i = 42; i >= 0; i--)
        {
            soma += (chave[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        int resto = soma % 11;
        return chave[43] - '0' == (resto < 2 ? 0 : 11 - resto);
    }

    string Recepcao(XmlDocument doc, int ambiente)
    {
        string chave = ((XmlElement)doc.GetElementsByTagName("infMDFe", Ns)[0])?.GetAttribute("Id").Replace("MDFe", "");
        string rejeicao = Assinatura(doc, "infMDFe", out string digest)
            ?? (!ChaveValida(chave) || chave.Substring(0, 2) != Texto(doc, "cUF") || chave.Substring(6, 14) != Texto(doc, "CNPJ")
                ? "236|Rejeição: Chave de Acesso inválida" : null)
            ?? (Texto(doc, "tpAmb") != ambiente.ToString() ? "252|Rejeição: Ambiente informado diverge do Ambiente de recebimento" : null);
        string inicio = $"<retMDFe xmlns=\"{Ns}\" versao=\"3.00\"><tpAmb>{ambiente}</tpAmb><cUF>43</cUF><verAplic>{VerAplic}</verAplic>";
        if (rejeicao != null)
            return inicio + Status(rejeicao) + "</retMDFe>";
        string nProt = NovoNumero();
        // For a key already on file, GetOrAdd returns its first protocol again with cStat 104,
        // even after cancellation or closing. The real service instead rejects a manifest sent
        // again under a key it already holds.
        var registro = manifestos.GetOrAdd(chave, _ => (100, $"<protMDFe versao=\"3.00\"><infProt Id=\"MDFe{nProt}\"><tpAmb>{ambiente}</tpAmb><verAplic>{VerAplic}</verAplic><chMDFe>{chave}</chMDFe>"
            + $"<dhRecbto>{Agora()}</dhRecbto><nProt>{nProt}</nProt><digVal>{digest}</digVal><cStat>100</cStat><xMotivo>Autorizado o uso do MDF-e</xMotivo></infProt></protMDFe>"));
        return inicio + Status("104|Arquivo processado") + registro.protocolo + "</retMDFe>";
    }

    static string Status(string codigoMotivo)
    {
        var partes = codigoMotivo.Split('|');
        return $"<cStat>{partes[0]}</cStat><xMotivo>{partes[1]}</xMotivo>";
    }

    static readonly Dictionary<int, string> Situacoes = new()
    {
        [100] = "100|Autorizado o uso do MDF-e",
        [101] = "101|Cancelamento de MDF-e homologado",
        [132] = "132|Encerramento de MDF-e homologado"
    };

    string Consulta(XmlDocument doc, int ambiente)
    {
        string inicio = $"<retConsSitMDFe xmlns=\"{Ns}\" versao=\"3.00\"><tpAmb>{ambiente}</tpAmb><verAplic>{VerAplic}</verAplic>";
        if (Texto(doc, "tpAmb") != ambiente.ToString())
            return inicio + Status("252|Rejeição: Ambiente informado diverge do Ambiente de recebimento") + "<cUF>43</cUF></retConsSitMDFe>";
        if (!manifestos.TryGetValue(Texto(doc, "chMDFe") ?? "", out var registro))
            return inicio + Status("217|Rejeição: MDF-e não consta na base de dados da SEFAZ") + "<cUF>43</cUF></retConsSitMDFe>";
        return inicio + Status(Situacoes[registro.estado]) + "<cUF>43</cUF>" + registro.protocolo + "</retConsSitMDFe>";
    }

    string Evento(XmlDocument doc, int ambiente)
    {
        string chave = Texto(doc, "chMDFe"), tipo = Texto(doc, "tpEvento");
        int novoEstado = tipo == "110111" ? 101 : tipo == "110112" ? 132 : 0;
        bool conhecido = manifestos.TryGetValue(chave ?? "", out var registro);
        string rejeicao = Assinatura(doc, "infEvento", out _)
            ?? (Texto(doc, "tpAmb") != ambiente.ToString() ? "252|Rejeição: Ambiente informado diverge do Ambiente de recebimento" : null)
            ?? (novoEstado == 0 ? "490|Rejeição: Tipo do evento inválido" : null)
            ?? (!conhecido ? "217|Rejeição: MDF-e não consta na base de dados da SEFAZ" : null)
            ?? (registro.estado == 101 ? "218|Rejeição: MDF-e já está cancelado na base de dados da SEFAZ" : null)
            ?? (registro.estado == 132 ? "609|Rejeição: MDF-e já está encerrado na base de dados da SEFAZ" : null);
        string nProt = "";
        if (rejeicao == null)
        {
            manifestos[chave] = (novoEstado, registro.protocolo);
            nProt = NovoNumero();
            rejeicao = "135|Evento registrado e vinculado a MDF-e";
        }
        return $"<retEventoMDFe xmlns=\"{Ns}\" versao=\"3.00\"><infEvento><tpAmb>{ambiente}</tpAmb><verAplic>{VerAplic}</verAplic><cOrgao>43</cOrgao>" + Status(rejeicao)
            + $"<chMDFe>{chave}</chMDFe><tpEvento>{tipo}</tpEvento><nSeqEvento>{Texto(doc, "nSeqEvento")}</nSeqEvento><dhRegEvento>{Agora()}</dhRegEvento><nProt>{nProt}</nProt></infEvento></retEventoMDFe>";
    }
}
