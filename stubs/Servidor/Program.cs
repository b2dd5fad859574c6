// Stand-in for the central API the program talks to (see README): the sign-in token (Api/token), the
// SignalR 2 hub MyHubApi over long polling (Api/signalr), the print-server API (Api/api/Printserver/...,
// and the same methods as form posts), plus stand-in printers that keep each job's bytes, and the tax
// authority's MDF-e services on HTTPS port 443 (Sefaz.cs). Its data lives in one SQLite database made
// anew at each start from dados.sql. It listens on 127.0.0.1 only.
// Control routes for tests and users: stub/impressao, stub/impressoes/{impressora},
// stub/manifesto/{operacao} (a sample manifest from amostras/ when the body is empty), stub/retornos.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

// Recreates the SQLite database from dados.sql at each start. It then opens one TCP listener for
// each row of the impressoras table and serves plain HTTP on port 5080 and client-certificate
// HTTPS on port 443. After seeding, every query goes through Consulta, which opens a new
// connection per call and returns rows as dictionaries keyed by column name. JSON posts and form
// posts both funnel into Executa. The hub keeps one Conexao per negotiated token. stub/manifesto
// queues a message for every live connection, and what clients send back accumulates in
// Hub.Retornos, which stub/retornos returns.
var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".printserver-stubs");
Directory.CreateDirectory(pasta);
var arquivoBanco = Path.Combine(pasta, "servidor.db");
File.Delete(arquivoBanco);
var conexaoBanco = "Data Source=" + arquivoBanco;
using (var banco = new SqliteConnection(conexaoBanco))
{
    banco.Open();
    var seed = banco.CreateCommand();
    seed.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dados.sql"));
    seed.ExecuteNonQuery();
}

List<Dictionary<string, object>> Consulta(string sql, IDictionary<string, object> parametros = null)
{
    using var banco = new SqliteConnection(conexaoBanco);
    banco.Open();
    var comando = banco.CreateCommand();
    comando.CommandText = sql;
    foreach (var p in parametros ?? new Dictionary<string, object>())
        comando.Parameters.AddWithValue(p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p.Value ?? DBNull.Value);
    using var leitor = comando.ExecuteReader();
    var linhas = new List<Dictionary<string, object>>();
    while (leitor.Read())
    {
        var linha = new Dictionary<string, object>();
        for (int i = 0; i < leitor.FieldCount; i++)
            linha[leitor.GetName(i)] = leitor.IsDBNull(i) ? null : leitor.GetValue(i);
        linhas.Add(linha);
    }
    return linhas;
}

// Stand-in printers: each listens on its port and keeps every job it receives, byte for byte, in a file
// of its own under impressoes/NAME/ (emptied at each start).
var pastaImpressoes = Path.Combine(pasta, "impressoes");
if (Directory.Exists(pastaImpressoes))
    Directory.Delete(pastaImpressoes, true);
foreach (var impressora in Consulta("SELECT nome, porta FROM impressoras"))
{
    var pastaImpressora = Directory.CreateDirectory(Path.Combine(pastaImpressoes, (string)impressora["nome"])).FullName;
    var escuta = new TcpListener(IPAddress.Loopback, Convert.ToInt32(impressora["porta"]));
    escuta.Start();
    _ = Task.Run(async () =>
    {
        for (int n = 1; ; n++)
        {
            using var cliente = await escuta.AcceptTcpClientAsync();
            var dados = new MemoryStream();
            await cliente.GetStream().CopyToAsync(dados);
            // Written under another name and then renamed, so a reader never sees a half-written job.
            var arquivo = Path.Combine(pastaImpressora, n.ToString("D6"));
            File.WriteAllBytes(arquivo, dados.ToArray());
            File.Move(arquivo, arquivo + ".prn");
        }
    });
}

var builder = WebApplication.CreateBuilder(args);
var ac = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(pasta, "ca.crt"));
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 5080);
    // The tax authority's services: HTTPS with the client's certificate, which must come from the test CA.
    kestrel.Listen(IPAddress.Loopback, 443, porta => porta.UseHttps(new HttpsConnectionAdapterOptions
    {
        ServerCertificate = X509Certificate2.CreateFromPemFile(Path.Combine(pasta, "servidor.crt"), Path.Combine(pasta, "servidor.key")),
        ClientCertificateMode = ClientCertificateMode.RequireCertificate,
        ClientCertificateValidation = (certificado, cadeia, erros) =>
        {
            var validacao = new X509Chain();
            validacao.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            validacao.ChainPolicy.CustomTrustStore.Add(ac);
            validacao.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return validacao.Build(certificado);
        }
    }));
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var tokens = new ConcurrentDictionary<string, string>();
var hub = new Hub();

// Sign-in stand-in (OAuth password grant): a known user gets a new random token.
app.MapPost("/Api/token", (HttpRequest req) =>
{
    var form = req.Form;
    var usuario = Consulta("SELECT usuario FROM usuarios WHERE usuario = @u AND senha = @s",
        new Dictionary<string, object> { ["u"] = (string)form["username"], ["s"] = (string)form["password"] });
    if (form["grant_type"] != "password" || usuario.Count == 0)
        return Results.Json(new { error = "invalid_grant", error_description = "Warning: Usuário ou senha inválidos" }, statusCode: 400);
    var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    tokens[token] = (string)form["username"];
    return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "bearer" });
});

// SignalR 2 long polling, refused without a token issued above.
app.Map("/Api/signalr/{acao}", async (HttpContext ctx, string acao) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
        return Results.Unauthorized();
    var q = ctx.Request.Query;
    var conexao = hub.Procura(q["connectionToken"]);
    switch (acao)
    {
        case "negotiate":
            var nova = hub.Nova();
            return Results.Json(new Dictionary<string, object>
            {
                ["Url"] = "/Api/signalr", ["ConnectionToken"] = nova.Token, ["ConnectionId"] = nova.Id,
                ["KeepAliveTimeout"] = null, ["DisconnectTimeout"] = 30.0, ["ConnectionTimeout"] = 110.0,
                ["TryWebSockets"] = false, ["ProtocolVersion"] = (string)q["clientProtocol"],
                ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
            });
        case "ping":
            return Results.Json(new { Response = "pong" });
    }
    if (conexao == null)
        return Results.BadRequest("Conexão desconhecida");
    switch (acao)
    {
        case "connect":
            return Results.Json(new JsonObject { ["C"] = conexao.Cursor.ToString(), ["S"] = 1, ["M"] = new JsonArray() });
        case "start":
            return Results.Json(new { Response = "started" });
        case "poll":
        case "reconnect":
            return Results.Json(await conexao.Espera(ctx.RequestAborted));
        case "send":
            // The client posts "data=..." with no content type, so the body is read as a form by hand.
            var corpo = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            var chamada = JsonNode.Parse((string)Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(corpo)["data"]);
            hub.Registra((string)chamada["M"], chamada["A"]);
            return Results.Json(new JsonObject { ["I"] = chamada["I"].ToString() });
        case "abort":
            hub.Remove(conexao);
            return Results.Ok();
    }
    return Results.NotFound();
});

// Print-server API: JSON posts to Api/api/Printserver/{metodo}, and form posts to /{metodo}.
string TokenAcesso() => (string)Consulta("SELECT token FROM acesso")[0]["token"];
object Retorno(bool sucesso, string mensagem = null) => new Dictionary<string, object> { ["Sucesso"] = sucesso, ["Mensagem"] = mensagem };
Dictionary<string, object> Impressao(Dictionary<string, object> linha) => linha == null ? new Dictionary<string, object>() : new Dictionary<string, object>
{
    ["IdPrintServer"] = linha["idPrintServer"], ["Nome"] = linha["nome"], ["Impressora"] = linha["impressora"],
    ["Cpp"] = linha["cpp"], ["Lpp"] = linha["lpp"], ["Arquivo"] = linha["arquivo"]
};
object Valor(JsonNode no) => no == null ? null : no.GetValueKind() switch
{
    JsonValueKind.Number => no.GetValue<JsonElement>().TryGetInt64(out var inteiro) ? inteiro : no.GetValue<double>(),
    JsonValueKind.True => 1,
    JsonValueKind.False => 0,
    _ => no.ToString()
};

IResult Executa(string metodo, JsonObject envio)
{
    string Texto(string campo) => envio[campo]?.ToString();
    var idPs = new Dictionary<string, object> { ["ps"] = Valor(envio["IdPrintServer"]) };
    switch (metodo)
    {
        case "ExecuteQuery":
            if (Texto("Token") != TokenAcesso())
                return Results.StatusCode(407);
            var parametros = (envio["Param"] as JsonObject)?.ToDictionary(p => p.Key, p => Valor(p.Value));
            try
            {
                // SQLite has no SCOPE_IDENTITY(), the SQL Server function, so it is replaced by
                // last_insert_rowid(). Because Consulta opens a new connection per call, this
                // returns the new id only when the insert is in the same Query text.
                var linhas = Consulta(Texto("Query").Replace("SCOPE_IDENTITY()", "last_insert_rowid()"), parametros);
                return Results.Json(new { dt = linhas, Retorno = Retorno(true) });
            }
            catch (SqliteException erro)
            {
                return Results.Json(new { dt = new object[0], Retorno = Retorno(false, erro.Message) });
            }
        case "GetConfiguracao":
            var config = Consulta("SELECT xml FROM configuracoes WHERE idEmpresa = @e AND nome = @n",
                new Dictionary<string, object> { ["e"] = Valor(envio["IdEmpresa"]), ["n"] = Texto("Nome") });
            return Results.Json(config.Count > 0
                ? new { xmlConfiguracao = config[0]["xml"], Retorno = Retorno(true) }
                : new { xmlConfiguracao = (object)null, Retorno = Retorno(false, "Configuração não encontrada") });
        case "VerificaConexao":
            var ps = Consulta("SELECT nome FROM printservers WHERE id = @ps", idPs);
            return Results.Json(new { Nome = ps.Count > 0 ? "TesteConexao " + ps[0]["nome"] : null });
        case "AdquireProximaImpressao":
            return Results.Json(Impressao(Consulta("SELECT * FROM impressoes WHERE idPrintServer = @ps AND impresso = 0 ORDER BY id LIMIT 1", idPs).FirstOrDefault()));
        case "MarcaImpresso":
            idPs["nome"] = Texto("Nome");
            var marcada = Consulta("UPDATE impressoes SET impresso = 1 WHERE id = (SELECT id FROM impressoes WHERE idPrintServer = @ps AND nome = @nome AND impresso = 0 ORDER BY id LIMIT 1) RETURNING *", idPs);
            return Results.Json(Impressao(marcada.FirstOrDefault()));
    }
    return Results.NotFound();
}
app.MapPost("/Api/api/Printserver/{metodo}", async (HttpRequest req, string metodo) =>
    Executa(metodo, (JsonObject)await JsonNode.ParseAsync(req.Body)));
app.MapPost("/{metodo}", async (HttpRequest req, string metodo) =>
{
    var form = await req.ReadFormAsync();
    var envio = new JsonObject();
    foreach (var campo in form)
        envio[campo.Key] = campo.Key == "Param" ? JsonNode.Parse(campo.Value.ToString()) : JsonValue.Create(campo.Value.ToString());
    return Executa(metodo, envio);
});

var sefaz = new Sefaz();
app.MapPost("/ws/{pasta}/{servico}.asmx", (HttpContext ctx, string servico) => sefaz.Atende(ctx, servico));

// Control routes.
app.MapPost("/stub/impressao", (JsonObject job) => Consulta(
    "INSERT INTO impressoes (idPrintServer, nome, impressora, cpp, lpp, arquivo) VALUES (@IdPrintServer, @Nome, @Impressora, @Cpp, @Lpp, @Arquivo) RETURNING id",
    new[] { "IdPrintServer", "Nome", "Impressora", "Cpp", "Lpp", "Arquivo" }.ToDictionary(c => c, c => Valor(job[c])))[0]);
app.MapGet("/stub/impressao/{id}", (long id) => Consulta("SELECT * FROM impressoes WHERE id = @id", new Dictionary<string, object> { ["id"] = id }).FirstOrDefault());
app.MapGet("/stub/impressoes/{impressora}", (string impressora) =>
{
    var pastaImpressora = Path.Combine(pastaImpressoes, impressora);
    return Directory.Exists(pastaImpressora)
        ? Results.Json(Directory.GetFiles(pastaImpressora, "*.prn").Order().Select(arquivo => Convert.ToBase64String(File.ReadAllBytes(arquivo))))
        : Results.NotFound();
});
// With no body, the manifest is built from the samples in amostras/ (the MDF-e, its cancel and its close).
var idManifesto = 0;
app.MapPost("/stub/manifesto/{operacao}", async (HttpRequest req, string operacao) =>
{
    var corpo = await new StreamReader(req.Body).ReadToEndAsync();
    var manifesto = corpo.Length > 0 ? (JsonObject)JsonNode.Parse(corpo) : Amostra(operacao, Interlocked.Increment(ref idManifesto));
    return new { Clientes = hub.Envia(operacao, manifesto), Manifesto = manifesto };
});
app.MapGet("/stub/retornos", () => hub.Retornos);

app.Run();

static JsonObject Amostra(string operacao, int id)
{
    const string chave = "43261212345678000190580010000000011123456782";
    var (arquivo, idAssinado) = operacao switch
    {
        "CancelaManifesto" => ("cancelamento.xml", "ID110111" + chave + "01"),
        "EncerraManifesto" => ("encerramento.xml", "ID110112" + chave + "01"),
        _ => ("mdfe.xml", "MDFe" + chave)
    };
    return new JsonObject
    {
        ["IdManifesto"] = id, ["xmlManifesto"] = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "amostras", arquivo)),
        ["chave"] = idAssinado, ["versao"] = "3.00", ["UfEnvio"] = 43, ["TipoAmbiente"] = 2, ["NomeCertificado"] = "EMPRESA TESTE:12345678000190"
    };
}

/// <summary>The hub MyHubApi: its long-polling connections and what the clients sent back.</summary>
class Hub
{
    private readonly ConcurrentDictionary<string, Conexao> conexoes = new();
    public readonly ConcurrentQueue<JsonObject> Retornos = new();

    public Conexao Nova()
    {
        var conexao = new Conexao { Id = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N") };
        conexoes[conexao.Token] = conexao;
        return conexao;
    }

    public Conexao Procura(string token) => token != null && conexoes.TryGetValue(token, out var c) ? c : null;

    /// <summary>Drops the connection and ends its pending poll at once.</summary>
    public void Remove(Conexao conexao)
    {
        conexoes.TryRemove(conexao.Token, out _);
        conexao.Adiciona(null);
    }

    public void Registra(string metodo, JsonNode argumentos) =>
        Retornos.Enqueue(new JsonObject { ["Metodo"] = metodo, ["Argumentos"] = argumentos.DeepClone() });

    public int Envia(string metodo, JsonObject argumento)
    {
        // A connection that has not polled within the disconnect timeout (30 s) is gone.
        foreach (var conexao in conexoes.Values.Where(c => DateTime.UtcNow - c.UltimoContato > TimeSpan.FromSeconds(30)))
            Remove(conexao);
        foreach (var conexao in conexoes.Values)
            conexao.Adiciona(new JsonObject { ["H"] = "MyHubApi", ["M"] = metodo, ["A"] = new JsonArray(argumento.DeepClone()) });
        return conexoes.Count;
    }
}

/// <summary>One long-polling connection: the messages waiting for its next poll.</summary>
class Conexao
{
    public string Id;
    public string Token;
    public int Cursor;
    public DateTime UltimoContato = DateTime.UtcNow;
    private readonly ConcurrentQueue<JsonNode> pendentes = new();
    private readonly SemaphoreSlim sinal = new(0);

    public void Adiciona(JsonNode mensagem)
    {
        pendentes.Enqueue(mensagem);
        sinal.Release();
    }

    public async Task<JsonObject> Espera(CancellationToken cancelado)
    {
        try
        {
            // A poll returns after at most 10 s with an empty M, even though negotiate announces a
            // ConnectionTimeout of 110. Cursor only advances when messages are delivered. A null
            // queued by Hub.Remove wakes the poll without adding a message.
            await sinal.WaitAsync(TimeSpan.FromSeconds(10), cancelado);
        }
        catch (OperationCanceledException)
        {
        }
        UltimoContato = DateTime.UtcNow;
        var mensagens = new JsonArray();
        while (pendentes.TryDequeue(out var mensagem))
            if (mensagem != null)
                mensagens.Add(mensagem);
        if (mensagens.Count > 0)
            Interlocked.Increment(ref Cursor);
        return new JsonObject { ["C"] = Cursor.ToString(), ["M"] = mensagens };
    }
}
