using System.Net;
using Cwo.Local;
using IxnoRa;
using Xunit;

namespace ProgramTests;

/// <summary>The local emulated social store the CUSTOM platform runs on.</summary>
public class EmulatedSocialTests
{
    private const string Me = EmulatedSocial.DefaultUid, Bob = "bob00000000000000000000000bob";

    [Fact]
    public void Requests_persist_replay_and_refuse_stale_or_reused_ids()
    {
        string dir = Directory.CreateTempSubdirectory("social-").FullName;
        try
        {
            var id = Guid.NewGuid();
            var sent = new EmulatedSocial(dir).Request(Me, Bob, "Bob", "Me", id);
            Assert.True(sent.Ok);
            Assert.False(sent.Repeated);
            // A fresh instance reads the same store; the retried id is a replay.
            var store = new EmulatedSocial(dir);
            Assert.True(store.Request(Me, Bob, "Bob", "Me", id).Repeated);
            Assert.Equal("REQUEST_ID_REUSED", store.Act(Me, "cancel", Bob, sent.Revision, id).Code);
            Assert.Equal("Bob", Assert.Single(store.Snapshot(Me).Outgoing).Name);
            Assert.Equal("incoming", Assert.Single(store.Snapshot(Bob).Incoming).State);
            Assert.Equal("STALE", store.Act(Bob, "accept", Me, 99).Code);
            Assert.True(store.Act(Bob, "accept", Me, store.Snapshot(Bob).Incoming[0].Revision).Ok);
            Assert.Single(store.Snapshot(Me).Friends);

            Assert.True(store.SetSettings(Me, false, 0).Ok);
            Assert.True(store.SetSettings(Me, false, 7).Repeated);
            Assert.Equal("STALE", store.SetSettings(Me, true, 0).Code);

            // An empty name is no name: the target's registered profile name is stored.
            const string Dan = "dan00000000000000000000000dan";
            Assert.True(store.RegisterIdentity(Dan, "Danny"));
            Assert.True(store.Request(Bob, Dan, "", "").Ok);
            Assert.Equal("Danny", Assert.Single(store.Snapshot(Bob).Outgoing).Name);
        }
        finally { Directory.Delete(dir, true); }
    }

    private sealed class Recorder : HttpMessageHandler
    {
        public readonly List<Uri> Asked = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            lock (Asked) Asked.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public async Task Hosted_lists_ask_the_configured_port_of_a_bare_host()
    {
        var recorder = new Recorder();
        await new HostedEmulatorLists025("emu.example:8443", _ => { }, new HttpClient(recorder)).RefreshAsync();
        Assert.NotEmpty(recorder.Asked);
        Assert.All(recorder.Asked, u => Assert.Equal("https://emu.example:8443", u.GetLeftPart(UriPartial.Authority)));
    }
}
