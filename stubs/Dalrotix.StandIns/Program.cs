// Starts the server stand-ins (stubs/LicenseServer, stubs/S3, stubs/GoogleServer) on fixed loopback ports for a desktop
// started beside them (README, "Run"), prints their addresses and runs until stopped (Ctrl+C or SIGTERM).
// Arguments: the email and password of the one account the licensing stand-in lets sign in; it grants no licence.
// Any further arguments are the feature flags the licensing stand-in answers on, every other flag is off (the code reads
// social-report, lighthouse-13-performance-insights, chrome-accessibility-engine, append-only-frontier-scheduler, and
// s3-exports only in the cloud). The licensing stand-in also answers the desktop's IP lookup.
using System.Runtime.InteropServices;
using Dalrotix.Stubs.GoogleServer;
using Dalrotix.Stubs.LicenseServer;
using Dalrotix.Stubs.S3;

const int LicensingPort = 10451;
const int S3Port = 10452;
const int GooglePort = 10453;
const string S3AccessKey = "stand-in-access-key";
const string S3SecretKey = "stand-in-secret-key";
const string S3Bucket = "exports";
const string GoogleRefreshToken = "stand-in-refresh-token";

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/Dalrotix.StandIns -- <email> <password> [<flag on>...]");
    return 2;
}

var s3Folder = Path.Combine(Path.GetTempPath(), "dalrotix-stand-ins", "s3");
Directory.CreateDirectory(Path.Combine(s3Folder, S3Bucket));

await using var licensing = await LicenseServerStandIn.StartAsync(LicensingPort, accountEmail: args[0], accountPassword: args[1], flagsOn: args[2..]);
await using var s3 = await S3StandIn.StartAsync(s3Folder, S3AccessKey, S3SecretKey, S3Port);
await using var google = await GoogleServerStandIn.StartAsync(GooglePort);
google.AddRefreshToken(GoogleRefreshToken);

Console.WriteLine($"Licensing API: {licensing.BaseAddress} (account {args[0]}, no licence)");
Console.WriteLine($"Flags on:      {(args.Length > 2 ? string.Join(", ", args[2..]) : "none")}");
Console.WriteLine($"S3:            http://{s3.Endpoint} (access key {S3AccessKey}, secret key {S3SecretKey}, bucket {S3Bucket} in {s3Folder})");
Console.WriteLine($"Google:        {google.BaseAddress} (refresh token {GoogleRefreshToken})");
Console.WriteLine("Running until stopped (Ctrl+C or SIGTERM).");

var stopped = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stopped.Task;
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}
