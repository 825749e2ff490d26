// Stands in for the PAX terminal maker's tools that EVTEVEX.API runs from the working directory (not the real
// programs): bpa.exe, the downloader (act=download|removeapps|apprebsys|querymonitor), and the EMV parameter
// converters emvApp.exe, emvKey.exe, emvEdc.exe, emvClss.exe, each turning NAME.in into the .dat files bpa downloads.
// One program, built as bpa.exe and copied under the other names; it acts by the name it runs as.
// bpa works on the PAX terminal stand-in's storage (stubs/pax.py): RUN/storage/NAME and "storage" in
// RUN/pax-state.json. RUN is the environment variable RUN, else the path in bpa.run beside the program (start.sh).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    // converter records: a line of NAME.in per field; h = hex, left-aligned, n = digits as BCD, right-aligned, a = text; size in bytes
    static readonly Dictionary<string, string> Layouts = new Dictionary<string, string> {
        { "emvApp", "h16 a32" },                            // AID, label
        { "emvKey", "h5 h1 n1 n1 n2 h248 n1 h3 n4 h20" },   // RID, index, hash and key algorithm, modulus length, modulus, exponent length, exponent, expiry, checksum
        { "emvEdc", "a8 a15 n2 n2 a40" },                   // terminal, merchant, country, currency, merchant name
        { "emvClss", "n1 n6 n6" } };                        // kernel, PIN (CVM) limit, floor limit
    static readonly string[] Kernels = { "ClssVisa", "ClssMc", "ClssPboc" };   // emvClss writes a .dat per kernel 0, 1, 2

    static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        try { return name == "bpa" ? Bpa(args) : Convert(name); }
        catch (Exception e) { Console.WriteLine("error: " + e.Message); return 1; }
    }

    static int Convert(string name)
    {
        string[] fields = Layouts[name].Split(' ');
        var outputs = name == "emvClss" ? Kernels : new[] { name };
        foreach (string o in outputs) File.Delete(o + ".dat");
        string[] lines = File.ReadAllLines(name + ".in");
        if (lines.Length % fields.Length != 0) throw new FormatException(name + ".in: incomplete record");
        var dat = new Dictionary<string, List<byte>>();
        for (int r = 0; r < lines.Length; r += fields.Length)
        {
            string target = name == "emvClss" ? outputs.ElementAtOrDefault(int.Parse(lines[r])) : name;
            if (target == null) continue;
            if (!dat.ContainsKey(target)) dat[target] = new List<byte>();
            for (int f = 0; f < fields.Length; f++) dat[target].AddRange(Field(fields[f], lines[r + f].Trim()));
        }
        foreach (var d in dat) File.WriteAllBytes(d.Key + ".dat", d.Value.ToArray());
        Console.WriteLine("{0}: {1} record(s) -> {2}", name, lines.Length / fields.Length, string.Join(" ", dat.Keys.Select(k => k + ".dat")));
        return 0;
    }

    static byte[] Field(string spec, string v)
    {
        int size = int.Parse(spec.Substring(1));
        if (spec[0] == 'a') return Encoding.UTF8.GetBytes(v).Concat(new byte[size]).Take(size).ToArray();
        if (spec[0] == 'n') v = v.All(char.IsDigit) ? v.PadLeft(size * 2, '0') : "?";
        if (v.Length > size * 2 || v.Length % 2 != 0) throw new FormatException("bad value " + v);
        return Enumerable.Range(0, size).Select(i => i * 2 < v.Length ? System.Convert.ToByte(v.Substring(i * 2, 2), 16) : (byte)0).ToArray();
    }

    static int Bpa(string[] args)
    {
        var a = args.Select(s => s.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        string Arg(string key) => a.TryGetValue(key, out string v) ? v : "";
        // com= carries the digits of the port name, none for a pty path such as stubs/run/pax-pos
        if (!a.ContainsKey("com") || !Arg("com").All(char.IsDigit) || !int.TryParse(Arg("baud"), out _) || Arg("type") != "s300" && Arg("type") != "s30")
            throw new ArgumentException("usage: bpa com=N baud=N type=s300|s30 act=... [file1name=F file1type=app|font|param file1appid=N]");
        string run = Environment.GetEnvironmentVariable("RUN") ?? File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bpa.run")).Trim();
        string statePath = Path.Combine(run, "pax-state.json"), dir = Path.Combine(run, "storage");
        if (!File.Exists(statePath)) throw new IOException("no terminal on com" + Arg("com"));
        var json = new JavaScriptSerializer();
        var state = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statePath));
        var storage = (Dictionary<string, object>)state["storage"];
        switch (Arg("act"))
        {
            case "querymonitor":
                Console.WriteLine("SN=" + state["serial"]);
                break;
            case "download":
                string file = Arg("file1name").Replace('\\', '/'), type = Arg("file1type"), key = Path.GetFileName(file);
                if (!new[] { "app", "font", "param" }.Contains(type)) throw new ArgumentException("file1type " + type);
                byte[] data = File.ReadAllBytes(file);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, key), data);
                string sha = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                storage[key] = new Dictionary<string, object> { { "size", data.Length }, { "sha256", sha }, { "type", type } };
                Console.WriteLine("{0}: {1} bytes downloaded", key, data.Length);
                break;
            case "removeapps":   // the applications go, parameters and fonts stay
                foreach (string k in storage.Where(e => ((Dictionary<string, object>)e.Value).TryGetValue("type", out object t) && (string)t == "app").Select(e => e.Key).ToList())
                {
                    storage.Remove(k);
                    File.Delete(Path.Combine(dir, k));
                }
                break;
            case "apprebsys":    // the file system is rebuilt empty
                storage.Clear();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                break;
            default:
                throw new ArgumentException("act " + Arg("act"));
        }
        File.WriteAllText(statePath, json.Serialize(state));
        Console.WriteLine("exit_done");
        return 0;
    }
}
