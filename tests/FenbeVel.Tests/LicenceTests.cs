/*
 * Checks the licence client: sign-in against a local server that refuses it, start-up wiping of a
 * cached manifest signed with a foreign key, manifest verification results, and timing derived
 * from IssuedAt. The client state is static and the store is shared, so each test sets up the
 * state it needs. The server URL is supplied through an environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using FenbeVel.LicenseServer;

namespace FenbeVel.Tests;

public class LicenceTests
{
    /// <summary>
    /// Signs with a freshly made P-256 key, so the signature is well formed but not from the key
    /// the client expects.
    /// </summary>
    private static AQSignedManifest SignWithOtherKey(AObveTixPayload payload)
    {
        using ECDsa other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(payload);
        return new AQSignedManifest
        {
            Payload = Convert.ToBase64String(data),
            Signature = Convert.ToBase64String(other.SignData(data, HashAlgorithmName.SHA256))
        };
    }

    private static AObveTixPayload FullPayload(DateTimeOffset issuedAt) => new AObveTixPayload
    {
        Email = "user@example.com",
        Tools = new Dictionary<string, bool> { ["PurgeView"] = true },
        MachineFingerprint = AQMachineId.Fingerprint,
        IssuedAt = issuedAt
    };

    [Fact]
    public void SignInAgainstTheRefusingServerFailsAndTheToolStaysLocked()
    {
        int port;
        // Binding to port 0 picks a free port, which is then released for the server.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var server = new RefusingLicenseServer(port);
        server.Start();
        Environment.SetEnvironmentVariable("FENBEVEL_LICENSE_URL", server.BaseUrl);

        AQApiResult<AQTokenPair> signIn = null;
        // Require calls this prompt while the tool is locked; the prompt makes the real sign-in
        // call and reports whether it succeeded.
        AObveTix.SignInPrompt = () =>
        {
            signIn = AObveTix.SignInAsync("user@example.com", "secret").GetAwaiter().GetResult();
            return signIn.Ok;
        };

        Assert.False(AObveTix.Require("PurgeView"));
        Assert.NotNull(signIn);
        Assert.Equal(HttpStatusCode.Unauthorized, signIn.StatusCode);
        Assert.Equal(RefusingLicenseServer.RefusalMessage, signIn.ErrorMessage);
        Assert.False(AObveTix.IsAllowed("PurgeView"));
        // A refused sign-in leaves no current licence.
        Assert.Null(AObveTix.Current);
    }

    [Fact]
    public void ACachedManifestSignedWithAnotherKeyIsWipedAtStart()
    {
        AObveTixStore.SaveSession("user@example.com", "refresh");
        AObveTixStore.SaveManifest(SignWithOtherKey(FullPayload(DateTimeOffset.UtcNow)));

        AObveTix.Initialize("2027");
        // Stops the refresh timer that Initialize starts, so it does not keep running after the
        // test.
        AObveTix.StopPeriodicRefresh();

        Assert.Equal(AObveTixState.SignedOut, AObveTix.State);
        Assert.Null(AObveTixStore.LoadManifest());
        Assert.Null(AObveTixStore.LoadSession());
        // A declining prompt keeps Require from trying to sign in.
        AObveTix.SignInPrompt = () => false;
        Assert.False(AObveTix.Require("PurgeView"));
    }

    [Fact]
    public void VerifyRefusesForgedMissingAndMalformedManifests()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        AQSignedManifest forged = SignWithOtherKey(FullPayload(now));

        Assert.Equal(AQManifestStatus.BadSignature, AObveTixManifest.Verify(forged, AQMachineId.Fingerprint, now, out AObveTixPayload payload));
        Assert.Null(payload);
        Assert.Equal(AQManifestStatus.Missing, AObveTixManifest.Verify(null, AQMachineId.Fingerprint, now, out _));
        // A payload without a signature counts as Missing, not BadSignature.
        Assert.Equal(AQManifestStatus.Missing, AObveTixManifest.Verify(new AQSignedManifest { Payload = forged.Payload }, AQMachineId.Fingerprint, now, out _));
        // "%%" is not valid Base64, so the manifest is Malformed.
        Assert.Equal(AQManifestStatus.Malformed, AObveTixManifest.Verify(new AQSignedManifest { Payload = "%%", Signature = "%%" }, AQMachineId.Fingerprint, now, out _));
    }

    [Fact]
    public void OfflineWindowAndRefreshFollowTheIssueTime()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // The offline window ends somewhere between 23 and 25 hours after issue.
        Assert.True(AObveTixManifest.IsWithinOfflineWindow(FullPayload(now.AddHours(-23)), now));
        Assert.False(AObveTixManifest.IsWithinOfflineWindow(FullPayload(now.AddHours(-25)), now));
        AObveTixPayload expired = FullPayload(now);
        // A licence that has already expired closes the window even if it was issued just now.
        expired.LicenseExpiresAt = now.AddMinutes(-1);
        Assert.False(AObveTixManifest.IsWithinOfflineWindow(expired, now));
        Assert.False(AObveTixManifest.IsWithinOfflineWindow(null, now));

        // A refresh becomes due somewhere between 1 and 5 hours after issue.
        Assert.False(AObveTixManifest.ShouldRefresh(FullPayload(now.AddHours(-1)), now));
        Assert.True(AObveTixManifest.ShouldRefresh(FullPayload(now.AddHours(-5)), now));
    }

    [Fact]
    public void OnlyAnUngatedCommandIsAllowedWithoutALicence()
    {
        // A null or empty tool name means the command is not gated.
        Assert.True(AObveTix.IsAllowed(null));
        Assert.True(AObveTix.Require(""));
        Assert.False(AObveTix.IsAllowed("PurgeView"));
    }
}
