// Command-line example: reads its arguments, calls the library and prints what comes back.
using System.Security.Cryptography.X509Certificates;
using CertGUARD.Core;

const string usage = "usage: file PATH [PASSWORD] | host HOST PORT | store [LOCATION NAME [THUMBPRINT]]";

// Matches the whole argument array against list patterns; the exit code is 0 on success, 1 when
// reading or inspecting fails and 2 when no pattern matches.
switch (args)
{
    // Accepts a path plus at most one more argument, taken as the password; with none,
    // FirstOrDefault passes null.
    case ["file", var path, .. var rest] when rest.Length <= 1:
        return Print(CertInspector.InspectFile(path, rest.FirstOrDefault()));
    // A port that does not parse as an int makes this case fail, so the input drops to the usage
    // message.
    case ["host", var host, var port] when int.TryParse(port, out var p):
        return Print(await CertInspector.InspectEndpointAsync(host, p, CancellationToken.None));
    case ["store"]:
        foreach (var (loc, label) in CertStore.Locations) Console.WriteLine($"{loc,-22} {label}");
        Console.WriteLine();
        foreach (var (name, label) in CertStore.StoreNames) Console.WriteLine($"{name,-22} {label}");
        return 0;
    // Location and store name are parsed case-insensitively; an optional third argument selects
    // one certificate by thumbprint.
    case ["store", var l, var n, .. var t] when t.Length <= 1
        && Enum.TryParse<StoreLocation>(l, true, out var loc) && Enum.TryParse<StoreName>(n, true, out var name):
        List<StoreCertItem> items;
        try { items = CertStore.Read(loc, name); }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        if (t.Length == 0)
        {
            foreach (var i in items) Console.WriteLine($"{i.Expiry}  {i.Subject}  |  {i.Issuer}  |  {i.Thumbprint}");
            return 0;
        }
        // Thumbprints compare ordinally and ignore case, so lower-case hex typed by the user still
        // matches.
        var item = items.FirstOrDefault(i => i.Thumbprint.Equals(t[0], StringComparison.OrdinalIgnoreCase));
        if (item == null) { Console.Error.WriteLine("No certificate with thumbprint " + t[0]); return 1; }
        return Print(CertStore.Inspect(item.Certificate));
    default:
        Console.Error.WriteLine(usage);
        return 2;
}

static int Print(CertReport r)
{
    // A failed report prints only its error to stderr and yields exit code 1.
    if (!r.Ok) { Console.Error.WriteLine(r.Error); return 1; }
    Console.WriteLine($"[{r.ValidityLevel}] {r.ValiditySummary}");
    foreach (var d in r.Details) Console.WriteLine($"{d.Field}: {d.Value}");
    Console.WriteLine();
    foreach (var f in r.Flags) Console.WriteLine($"[{f.Level}] {f.Text}");
    Console.WriteLine();
    Console.WriteLine("Chain:");
    foreach (var c in r.Chain) Console.WriteLine("  " + c);
    if (r.Protocol.Length > 0) Console.WriteLine("Protocol: " + r.Protocol);
    if (r.CipherSuite.Length > 0) Console.WriteLine("Cipher suite: " + r.CipherSuite);
    Console.WriteLine();
    Console.WriteLine(r.Pem);
    return 0;
}
