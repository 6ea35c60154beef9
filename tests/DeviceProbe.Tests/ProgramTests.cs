/*
 * Runs the DeviceProbe program's entry point in-process against a device table written to a temp
 * file and named by ZKEM_DEVICES, captures what it writes to the console, and checks the JSON
 * array it prints. Run does the setup and the call, Probe requires exit code 0 and parses the
 * output, and Field reads one property of a result.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

// One class: Main writes to the process-wide Console and reads the process-wide ZKEM_DEVICES.
public class ProgramTests
{
    private static (int Code, string Out, string Err) Run(string devices, params string[] args)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, devices);
        Environment.SetEnvironmentVariable("ZKEM_DEVICES", file);
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        // The entry point is found by assembly name and its return value is cast to int, so Main
        // must return an int exit code.
        var code = (int)Assembly.Load("DeviceProbe").EntryPoint!.Invoke(null, new object[] { args })!;
        return (code, output.ToString(), error.ToString());
    }

    private static JsonElement[] Probe(string devices, params string[] args)
    {
        var (code, output, _) = Run(devices, args);
        Assert.Equal(0, code);
        return JsonDocument.Parse(output).RootElement.EnumerateArray().ToArray();
    }

    /// <summary>
    /// Returns null for an absent property, so Assert.Null checks that a field was omitted, and
    /// numbers come back as text such as "1".
    /// </summary>
    private static string? Field(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;

    [Fact]
    public void SingleProbeReadsTheDeviceAtPortWithCommKey()
    {
        var r = Probe("""{ "127.0.0.1:4371": { "CommKey": "7", "SerialNumber": "SN1", "FirmwareVersion": "Ver 1", "MAC": "00:17", "ProductCode": "K40" } }""", "127.0.0.1", "4371", "7").Single();
        Assert.True(r.GetProperty("Connected").GetBoolean());
        Assert.Equal(("SN1", "Ver 1", "00:17", "K40", "zkteco"), (Field(r, "SerialNumber"), Field(r, "FirmwareVersion"), Field(r, "Mac"), Field(r, "Model"), Field(r, "Brand")));
        Assert.Null(Field(r, "LastError"));
    }

    [Fact]
    public void BatchProbesEachDeviceAndReportsFailedConnections()
    {
        var batch = Path.GetTempFileName();
        // Entry 1 gives no Port or CommKey, so it must default to 4370 and to a key that matches a
        // device with no CommKey (read as "0"). Entry 2 sends key 9 to a device expecting "8",
        // which fails with error -2.
        File.WriteAllText(batch, """[{ "Id": 1, "Ip": "127.0.0.1" }, { "Id": 2, "Ip": "127.0.0.2", "Port": 5000, "CommKey": 9 }]""");
        var r = Probe("""{ "127.0.0.1:4370": { "SerialNumber": "SN1" }, "127.0.0.2:5000": { "CommKey": "8" } }""", "--batch", batch);
        Assert.Equal(new[] { "1", "2" }, r.Select(e => Field(e, "Id")));
        Assert.Equal(new[] { true, false }, r.Select(e => e.GetProperty("Connected").GetBoolean()));
        Assert.Equal(("SN1", "5000"), (Field(r[0], "SerialNumber"), Field(r[1], "Port")));
        Assert.Matches("^CONNECT_FAIL err=-?[1-9]", Field(r[1], "LastError"));
    }

    [Fact]
    public void ModelFallsBackToPlatformAndBlankValuesAreTrimmedOrOmitted()
    {
        // A whitespace-only ProductCode counts as missing, so Model falls back to the trimmed
        // Platform.
        var r = Probe("""{ "127.0.0.1:4370": { "ProductCode": "  ", "Platform": " ZLM60 ", "SerialNumber": " SN1 " } }""", "127.0.0.1").Single();
        Assert.Equal(("ZLM60", "ZLM60", "SN1"), (Field(r, "Model"), Field(r, "Platform"), Field(r, "SerialNumber")));
        Assert.Null(Field(r, "ProductCode"));
        Assert.Null(Field(r, "OemVendor"));
    }

    [Fact]
    public void BrandComesFromTheOemVendor()
    {
        var r = Probe("""{ "127.0.0.1:4370": { "~OEMVendor": "Acme zKTime", "DeviceStr1": "TA200" } }""", "127.0.0.1").Single();
        Assert.Equal(("zkteco", "Acme zKTime", "TA200"), (Field(r, "Brand"), Field(r, "OemVendor"), Field(r, "DeviceStr1")));
        // "Acme zKTime" gives brand "zkteco", while " Acme Time " is trimmed and lower-cased to
        // "acme time".
        r = Probe("""{ "127.0.0.1:4371": { "~OEMVendor": " Acme Time " } }""", "127.0.0.1", "4371").Single();
        Assert.Equal("acme time", Field(r, "Brand"));
    }

    [Fact]
    public void UsageErrorsExitTwo()
    {
        var (code, _, error) = Run("{}");
        Assert.Equal(2, code);
        Assert.Contains("Usage", error);
        (code, _, error) = Run("{}", "--batch", Path.Combine(Path.GetTempPath(), "no-such-devices.json"));
        Assert.Equal(2, code);
        Assert.Contains("batch file missing", error);
    }
}
