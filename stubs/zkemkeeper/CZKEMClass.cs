// Stand-in for ZKTeco's zkemkeeper SDK (a Windows-only COM library) and the devices behind it.
// It speaks no wire protocol: the devices are the entries of the JSON file named by ZKEM_DEVICES,
// an object keyed "ip:port" whose values are objects of strings (CommKey, FirmwareVersion,
// SerialNumber, Platform, MAC, ProductCode, ~OEMVendor, DeviceStr1, DeviceStr2).
using System.Text.Json;

namespace zkemkeeper;

public class CZKEMClass
{
    private int commKey, lastError;
    private Dictionary<string, string>? device;

    public bool SetCommPassword(int CommKey) { commKey = CommKey; return true; }

    public bool Connect_Net(string IPAdd, int Port)
    {
        var path = Environment.GetEnvironmentVariable("ZKEM_DEVICES");
        var devices = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) : null;
        device = null;
        lastError = -1; // no device answers at this address
        if (devices == null || !devices.TryGetValue($"{IPAdd}:{Port}", out var d)) return false;
        lastError = -2; // the device refused the comm key
        if (d.GetValueOrDefault("CommKey", "0") != commKey.ToString()) return false;
        lastError = 0;
        device = d;
        return true;
    }

    public bool GetLastError(ref int dwErrorCode) { dwErrorCode = lastError; return true; }

    public bool GetFirmwareVersion(int dwMachineNumber, ref string Version) => Get("FirmwareVersion", out Version);
    public bool GetSerialNumber(int dwMachineNumber, out string SerialNumber) => Get("SerialNumber", out SerialNumber);
    public bool GetPlatform(int dwMachineNumber, ref string Platform) => Get("Platform", out Platform);
    public bool GetDeviceMAC(int dwMachineNumber, ref string MAC) => Get("MAC", out MAC);
    public bool GetProductCode(int dwMachineNumber, out string ProductCode) => Get("ProductCode", out ProductCode);
    public bool GetSysOption(int dwMachineNumber, string Option, out string Value) => Get(Option, out Value);
    public bool GetDeviceStrInfo(int dwMachineNumber, int dwInfo, out string Value) => Get("DeviceStr" + dwInfo, out Value);

    private bool Get(string key, out string value)
    {
        value = device?.GetValueOrDefault(key) ?? "";
        return value != "";
    }
}
