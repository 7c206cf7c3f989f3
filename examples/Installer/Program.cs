// Does an installer's part: builds the arguments an installer collects and runs the install and
// check scripts against the program's executable from the build, with a temporary storage folder.
using Seq.Administration.Scripting;

var storage = Path.Combine(Path.GetTempPath(), "seq-installer-example-" + Guid.NewGuid().ToString("n"));

// The scripts look for the executable at `..\seq.exe` beside their own assembly, as it is laid
// out on Windows; elsewhere that is a single file name, so a link by that name stands for it.
var expected = Path.Combine(AppContext.BaseDirectory, @"..\seq.exe");
if (!File.Exists(expected))
    File.CreateSymbolicLink(expected, Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Seq.exe" : "Seq"));

var installArgs = new InstallScriptArgs(["http://localhost:5341"], storage, skipAuth: true, adminUsername: null, adminPassword: null,
    useDefaultServiceAccount: false, useKestrel: true, httpSysCertificateThumbprint: null);

var exit = new InstallScript(Console.WriteLine, Console.Error.WriteLine).Run(installArgs);
Console.WriteLine($"Install script exited with {exit}");

string? listenUri = null;
exit = new CheckInstallationScript(Console.WriteLine, Console.Error.WriteLine).Run(ref listenUri);
Console.WriteLine($"Check script exited with {exit}; listening at {listenUri ?? "(none)"}");
