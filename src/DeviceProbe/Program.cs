/*
 * Probes one or more ZKTeco-compatible devices and prints one JSON result per device, in input
 * order. Main builds the target list from the command line or from a JSON file, then calls
 * ProbeOne for each target. ProbeOne opens its own COM client per device, reads each identity
 * field separately, and releases the client before returning. Every read failure becomes text in
 * LastError rather than ending the run, so a result object exists for every target.
 */
using System.Text.Json;
using System.Runtime.InteropServices;

// DeviceProbe: connects to biometric device(s) via zkemkeeper and reads identity info:
// serial, product code, platform, firmware, OEM/vendor code, MAC. Brand is inferred from
// the OEM vendor string.
//   single:  DeviceProbe.exe <ip> [port=4370] [commKey]
//   batch:   DeviceProbe.exe --batch <devices.json>  (array of {Id, Ip, Port?, CommKey?})
// Output: JSON array of { Id, Ip, Port, Connected, LastError, Model, SerialNumber, FirmwareVersion,
//   Platform, Mac, ProductCode, OemVendor, DeviceStr1, DeviceStr2, Brand }, null values omitted.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: DeviceProbe.exe <ip> [port] [commKey]");
            Console.Error.WriteLine("       DeviceProbe.exe --batch <devices.json>");
            // Exit code 2 is used only for bad arguments; after that Main returns 0 even when
            // every device fails, so callers must inspect Connected and LastError.
            return 2;
        }
        var targets = new List<DeviceTarget>();
        if (args[0] == "--batch")
        {
            if (args.Length < 2 || !File.Exists(args[1])) { Console.Error.WriteLine("batch file missing"); return 2; }
            // A literal JSON null yields an empty list and prints "[]"; malformed JSON throws out
            // of Main. A target that omits Port keeps the 4370 initializer.
            targets = JsonSerializer.Deserialize<List<DeviceTarget>>(File.ReadAllText(args[1])) ?? new List<DeviceTarget>();
        }
        else
        {
            // A missing or unparsable argument falls back to its default, e.g. "7000x" as the port
            // gives 4370 and a non-numeric key gives 0.
            targets.Add(new DeviceTarget { Ip = args[0], Port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 4370, CommKey = args.Length > 2 && int.TryParse(args[2], out var k) ? k : 0 });
        }

        var results = new List<DeviceProbeResult>();
        foreach (var t in targets)
        {
            // Progress goes to stderr so stdout holds only the JSON array.
            Console.Error.WriteLine($"probing {t.Ip}:{t.Port} id={t.Id}");
            results.Add(ProbeOne(t));
        }
        Console.WriteLine(JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
        return 0;
    }

    private static DeviceProbeResult ProbeOne(DeviceTarget t)
    {
        var r = new DeviceProbeResult { Id = t.Id, Ip = t.Ip, Port = t.Port, Brand = "zkteco" };
        zkemkeeper.CZKEMClass? z = null;
        try
        {
            z = new zkemkeeper.CZKEMClass();
            // A key of 0 or below sets no password.
            if (t.CommKey > 0) z.SetCommPassword(t.CommKey);
            if (!z.Connect_Net(t.Ip, t.Port))
            {
                int code = 0;
                // The error lookup is itself guarded so a failure there still reports the connect
                // failure, with code 0.
                try { z.GetLastError(ref code); } catch { }
                r.LastError = $"CONNECT_FAIL err={code}";
                return r;
            }
            r.Connected = true;

            // Empty defaults mean a failed read ends up null through NullIfBlank.
            string sn = "", fw = "", plat = "", mac = "", pc = "", oem = "", ds1 = "", ds2 = "";
            // LastError starts null, so the first failure gives a string with a leading space,
            // e.g. " fw:msg;", and later failures append to it.
            try { z.GetFirmwareVersion(1, ref fw); } catch (Exception e) { r.LastError += " fw:" + e.Message + ";"; }
            try { z.GetSerialNumber(1, out sn); } catch (Exception e) { r.LastError += " sn:" + e.Message + ";"; }
            try { z.GetPlatform(1, ref plat); } catch (Exception e) { r.LastError += " plat:" + e.Message + ";"; }
            try { z.GetDeviceMAC(1, ref mac); } catch (Exception e) { r.LastError += " mac:" + e.Message + ";"; }
            try { z.GetProductCode(1, out pc); } catch (Exception e) { r.LastError += " pc:" + e.Message + ";"; }
            try { z.GetSysOption(1, "~OEMVendor", out oem); } catch (Exception e) { r.LastError += " oem:" + e.Message + ";"; }
            try { z.GetDeviceStrInfo(1, 1, out ds1); } catch (Exception e) { r.LastError += " ds1:" + e.Message + ";"; }
            try { z.GetDeviceStrInfo(1, 2, out ds2); } catch (Exception e) { r.LastError += " ds2:" + e.Message + ";"; }

            r.FirmwareVersion = NullIfBlank(fw);
            r.SerialNumber = NullIfBlank(sn);
            r.Platform = NullIfBlank(plat);
            r.Mac = NullIfBlank(mac);
            r.ProductCode = NullIfBlank(pc);
            r.OemVendor = NullIfBlank(oem);
            r.DeviceStr1 = NullIfBlank(ds1);
            r.DeviceStr2 = NullIfBlank(ds2);
            // model: prefer product code, else platform
            r.Model = r.ProductCode ?? r.Platform;
            // brand: ZKTeco unless OEM indicates otherwise
            if (!string.IsNullOrWhiteSpace(r.OemVendor))
            {
                var s = r.OemVendor.Trim().ToLowerInvariant();
                // Any vendor string containing "zk" maps to "zkteco"; otherwise the lowercased
                // vendor is used, e.g. " Acme " becomes "acme".
                r.Brand = s.Contains("zk") ? "zkteco" : s;
            }
        }
        catch (Exception ex)
        {
            // Trim removes the leading space when no earlier read had failed.
            r.LastError = (r.LastError + " EX:" + ex.Message).Trim();
        }
        finally
        {
            // Runs on every path, including the early return after a failed connect.
            if (z != null) { try { Marshal.ReleaseComObject(z); } catch { } }
        }
        return r;
    }

    /// <summary>
    /// Returns the trimmed string, or null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s!.Trim();
}

sealed class DeviceTarget
{
    public int Id { get; set; }
    public string Ip { get; set; } = "";
    public int Port { get; set; } = 4370;
    public int CommKey { get; set; }
}

sealed class DeviceProbeResult
{
    public int Id { get; set; }
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public bool Connected { get; set; }
    public string? LastError { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? Platform { get; set; }
    public string? Mac { get; set; }
    public string? ProductCode { get; set; }
    public string? OemVendor { get; set; }
    public string? DeviceStr1 { get; set; }
    public string? DeviceStr2 { get; set; }
    /// <summary>
    /// Stays "zkteco" unless an OEM vendor string is read.
    /// </summary>
    public string Brand { get; set; } = "zkteco";
}
