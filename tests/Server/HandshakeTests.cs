/*
 * Checks the version handshake: version 0 is accepted, while any other version gets a zero reply,
 * and later requests from that client go unanswered.
 */
using Xunit;

public class HandshakeTests
{
    [Fact]
    public void VersionZeroIsAcceptedAndAnotherVersionGetsNoFurtherAnswer()
    {
        using var server = new StartedServer();
        using var accepted = server.Connect();
        using var refused = new Client();
        Assert.Equal(new byte[] { (byte)SendMessageType.SetVersionResponse, 0 }, refused.Request(Client.Message(ReceiveMessageType.CheckVersion, 7)));

        byte[] autoLogin = Client.Message(ReceiveMessageType.Login, ProviderType.Auto, 99L, "password");
        refused.Send(autoLogin);
        // The same Auto login gets an InvalidCredentials error on the accepted client but nothing
        // at all here.
        Assert.Null(refused.ReceiveOrNull());
        Assert.Equal(new byte[] { (byte)SendMessageType.SendErrorMessage, (byte)SignError.InvalidCredentials }, accepted.Request(autoLogin));
    }
}
