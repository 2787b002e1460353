// Stand-in for the KassenSichV signing service: its transaction API for one key and secret, one TSS and its client.
// Usage: KassenSichV <base URL> <API key> <API secret> <TSS id> <client id>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string prefix = args[0].TrimEnd('/') + "/", tssId = args[3], clientId = args[4];
string basePath = new Uri(prefix).AbsolutePath;
string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
string[] vatRates = { "NORMAL", "REDUCED_1", "SPECIAL_RATE_1", "SPECIAL_RATE_2", "NULL" }, paymentTypes = { "CASH", "NON_CASH" };
// Key and counter last only as long as this process: each start signs with a new key and counts
// from 1, unlike a real TSS, which keeps both.
var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var transactions = new Dictionary<string, JsonObject>();
int signatureCounter = 0;

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("KassenSichV stand-in serving " + prefix);
while (true)
{
    var context = listener.GetContext();
    (int Status, JsonNode Answer) reply;
    try { reply = Handle(context.Request); }
    catch (Exception e) { reply = Fail(400, "malformed request: " + e.Message); } // not JSON, or wrong types
    var bytes = Encoding.UTF8.GetBytes(reply.Answer.ToJsonString());
    context.Response.StatusCode = reply.Status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, JsonNode) Fail(int status, string message) => (status, new JsonObject { ["message"] = message });

bool Valid(JsonNode? amounts, string name, string[] known) => amounts is JsonArray items && items.All(item =>
    known.Contains((string?)item?[name]) && Regex.IsMatch((string?)item?["amount"] ?? "", @"^-?\d+\.\d{2}\z"));

(int, JsonNode) Handle(HttpListenerRequest request)
{
    if (request.Headers["Authorization"] != credentials) return Fail(401, "wrong API key or secret");
    var parts = request.Url!.AbsolutePath[basePath.Length..].Split('/');
    if (parts.Length != 4 || parts[0] != "tss" || parts[2] != "tx") return Fail(404, "unknown path");
    if (parts[1] != tssId) return Fail(404, "unknown TSS");
    transactions.TryGetValue(parts[3], out var tx);
    if (request.HttpMethod == "GET") return tx == null ? Fail(404, "unknown transaction") : (200, tx);
    if (request.HttpMethod != "PUT") return Fail(405, "method not allowed");

    var body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
    if ((string?)body?["client_id"] != clientId) return Fail(400, "unknown client");
    var state = (string?)body!["state"];
    if (state != "ACTIVE" && state != "FINISHED") return Fail(400, "state must be ACTIVE or FINISHED");
    if (request.QueryString["last_revision"] != tx?["revision"]?.ToString() || (string?)tx?["state"] == "FINISHED")
        return Fail(409, "last_revision is not the transaction's revision, or it is finished");
    var receipt = body["schema"]?["standard_v1"]?["receipt"];
    if (state == "FINISHED" && !(Valid(receipt?["amounts_per_vat_rate"], "vat_rate", vatRates)
        && Valid(receipt?["amounts_per_payment_type"], "payment_type", paymentTypes)))
        return Fail(400, "the receipt needs known VAT rates and payment types, amounts such as 12.50");

    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var next = new JsonObject
    {
        ["_id"] = parts[3], ["state"] = state, ["client_id"] = clientId,
        ["revision"] = ((int?)tx?["revision"] ?? 0) + 1,
        ["time_start"] = (long?)tx?["time_start"] ?? now,
        ["schema"] = body["schema"]?.DeepClone(),
    };
    if (state == "FINISHED") next["time_end"] = now;
    int counter = ++signatureCounter;
    var signature = signingKey.SignData(Encoding.UTF8.GetBytes(counter + ";" + next.ToJsonString()), HashAlgorithmName.SHA256);
    next["signature"] = new JsonObject { ["value"] = Convert.ToBase64String(signature), ["counter"] = counter, ["algorithm"] = "ecdsa-plain-SHA256" };
    return (200, transactions[parts[3]] = next);
}
