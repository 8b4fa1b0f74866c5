using System;
using System.IO;

// Locates the checkout and the built outputs from the test assembly's folder.
static class TestPaths {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Root = FindRoot(Bin);
    public static string Stub(string name) { return Path.Combine(Root, "stubs", name); }

    static string FindRoot(string dir) {
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}
