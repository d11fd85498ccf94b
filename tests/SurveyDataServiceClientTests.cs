/*
 * Hosts the in-memory SurveyDataService in-process through an xunit class fixture and drives it
 * with WCFLib's SurveyDataServiceClient. The test class is also the duplex callback: OnAnswerAdded
 * records the answer and signals the event that the first test waits on. xunit builds a new
 * instance, with its own client, for every test and disposes it afterwards. The fixture keeps one
 * service instance for the whole class, so registered devices and forms carry over between tests,
 * and each test uses its own device names and keys.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using PServiceLib;
using WCFLib;
using Xunit;

/// <summary>
/// Hosts the stand-in survey data service on net.tcp at 127.0.0.1 for the tests of this class.
/// </summary>
public class SurveyServiceHost : IDisposable
{
    /// <summary>
    /// Fixed port 8741; the offline test targets 8742, where nothing listens.
    /// </summary>
    public const string Address = "net.tcp://127.0.0.1:8741/SurveyDataService";
    /// <summary>
    /// Passing an instance requires the service's InstanceContextMode.Single, so every test in the
    /// class talks to this one object.
    /// </summary>
    private readonly ServiceHost host = new ServiceHost(new SurveyDataService());

    public SurveyServiceHost()
    {
        // The binding has no security, matching the clients built in NewClient.
        host.AddServiceEndpoint(typeof(ISurveyDataService), new NetTcpBinding(SecurityMode.None), Address);
        host.Open();
    }

    public void Dispose()
    {
        // Abort tears the host down at once rather than waiting for open sessions to close.
        host.Abort();
    }
}

public class SurveyDataServiceClientTests : IClassFixture<SurveyServiceHost>, ISurveyCallback, IDisposable
{
    /// <summary>
    /// Starts unset and stays set once the callback fires.
    /// </summary>
    private readonly ManualResetEvent answered = new ManualResetEvent(false);
    private string answers;
    private readonly SurveyDataServiceClient client;

    public SurveyDataServiceClientTests(SurveyServiceHost host)
    {
        client = NewClient();
    }

    private SurveyDataServiceClient NewClient(string address = SurveyServiceHost.Address)
    {
        // Mono's net.tcp service never acknowledges a channel's close, so each close waits out
        // CloseTimeout; the session ends all the same.
        var binding = new CustomBinding(new NetTcpBinding(SecurityMode.None)) { CloseTimeout = TimeSpan.FromSeconds(0.5) };
        // InstanceContext(this) routes every callback that arrives on this client's channels to
        // this test instance.
        return new SurveyDataServiceClient(new InstanceContext(this), binding, new EndpointAddress(address));
    }

    /// <summary>
    /// The service queues this call on a thread-pool thread, so it runs off the test's thread and
    /// the test must wait on the event.
    /// </summary>
    public bool OnAnswerAdded(string devName, string answerXml, string surveyID)
    {
        answers = devName + " " + surveyID + " " + answerXml;
        answered.Set();
        return true;
    }

    public void Dispose()
    {
        client.Dispose();
    }

    [Fact]
    public void FormGoesToTheDeviceAndItsAnswersComeBackThroughTheCallback()
    {
        // The listener has a client of its own, as SSListener does: on Mono, Subscribe's abort of
        // an earlier channel disposes its factory.
        var listener = NewClient();
        // Maps key k1 in the service's listeners to this client's callback channel, which reaches
        // this same test instance.
        listener.Subscribe("k1");
        Assert.Contains("Tablet", client.RegisterDevice("Tablet").Split(';'));
        client.SubmitSurveyForm("Tablet", "<survey />", "S1", "Desk", SurveyServiceHost.Address, "k1");

        Assert.True(client.HasSurveyForm("Tablet"));
        string key = "";
        // The service replaces the ref key with the stored form's key.
        Assert.Equal("<survey />", client.GetSurveyForm("Tablet", ref key));
        Assert.Equal("k1", key);
        // The service finds listener k1 and queues OnAnswerAdded without waiting for it, so the
        // call returns before the callback has run.
        Assert.True(client.SubmitSurveyAnswers("Tablet", "<answers />", key));

        Assert.True(answered.WaitOne(TimeSpan.FromSeconds(30)));
        // Built as device, survey ID and answer, in that order: "Tablet", "S1", "<answers />".
        Assert.Equal("Tablet S1 <answers />", answers);
        Assert.Contains(client.GetSurveyDataList(), d => d.DeviceName == "Tablet" && d.AnswersXml == "<answers />");
        Assert.True(listener.Unsubscribe());
        listener.Dispose();
    }

    [Fact]
    public void FalseRepliesAreFailuresAndAWrongKeyDropsTheForm()
    {
        // The service returns false when the form is missing, and the client is expected to raise
        // that as an exception.
        Assert.ThrowsAny<Exception>(() => client.ResetOverwrittenFlag("NoFormHere"));

        client.SubmitSurveyForm("Phone", "<survey />", "S2", "Desk", SurveyServiceHost.Address, "right");
        Assert.ThrowsAny<Exception>(() => client.SubmitSurveyAnswers("Phone", "<answers />", "wrong"));
        // The service only returns false on a wrong key and keeps the form, so these two asserts
        // hold only if the client drops the Phone form after the refusal.
        Assert.False(client.HasSurveyForm("Phone"));
        Assert.DoesNotContain(client.GetSurveyDataList(), d => d.DeviceName == "Phone");
    }

    [Fact]
    public void IsFormOverwrittenAnswersFalseUntilAnUnansweredFormIsReplaced()
    {
        client.SubmitSurveyForm("Kiosk", "<first />", "S3", "Desk", SurveyServiceHost.Address, "old");
        // No earlier form existed, so Overwritten is false.
        Assert.False(client.IsFormOverwritten("Kiosk", "old"));

        client.SubmitSurveyForm("Kiosk", "<second />", "S4", "Desk", SurveyServiceHost.Address, "new");
        // The replaced form had no answers, so Overwritten is true, and "old" differs from the
        // stored key "new"; asking with "new" would give false.
        Assert.True(client.IsFormOverwritten("Kiosk", "old"));
    }

    [Fact]
    public async Task EachCallEndsItsSessionSoAClientOutlastsTheServicesSessionLimit()
    {
        // Mono's service serves at most 10 sessions at a time; a call past them waits for good.
        var calls = Task.Run(() =>
        {
            // Twelve calls go past the limit of ten sessions and can only all finish if every call
            // releases its session.
            for (int i = 0; i < 12; i++)
            {
                Assert.Contains("Many", client.RegisterDevice("Many").Split(';'));
            }
        });
        // The 60-second race turns a hung call into a failure instead of a stalled run; the
        // following await rethrows any assertion failure from inside the loop.
        Assert.Same(calls, await Task.WhenAny(calls, Task.Delay(TimeSpan.FromSeconds(60))));
        await calls;
    }

    [Fact]
    public void ASubmissionThatCannotReachTheServiceThrowsTheConnectionError()
    {
        using (var offline = NewClient("net.tcp://127.0.0.1:8742/SurveyDataService"))
        {
            Type connectionError = Assert.ThrowsAny<Exception>(() => offline.GetDevices()).GetType();
            // The exception type comes from a plain call, so the submission must fail with the
            // same connection error and not a wrapped one.
            Assert.IsType(connectionError, Assert.ThrowsAny<Exception>(() => offline.SubmitSurveyAnswers("Tablet", "<answers />", "k1")));
        }
    }

    [Fact]
    public void NoTriesLeftThrowsWithoutCallingTheService()
    {
        client.TriesLeft = 0;
        // With no tries left, the client throws this message before contacting the service.
        Assert.Equal("Could not connect to web service!", Assert.ThrowsAny<Exception>(() => client.RegisterDevice("Ghost")).Message);

        client.TriesLeft = 3;
        // The service is shared, so a Ghost entry would appear here had the refused call gone
        // through.
        Assert.DoesNotContain("Ghost", client.GetDevices().Split(';'));
    }
}
