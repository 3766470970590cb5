// Stand-in for the GARRORO Tasks installer that the update service hands out: it installs nothing and
// records the arguments it was started with in <its own path>.args.
using System.IO;
using System.Reflection;

static class Setup {
  static void Main(string[] args) {
    File.WriteAllText(Assembly.GetEntryAssembly().Location + ".args", string.Join(" ", args));
  }
}
