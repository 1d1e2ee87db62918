/*
 * Tests each login provider against a running server. Guest makes a new account whose country
 * comes from the IP lookup, and Auto signs in by id and password. Register turns a guest into a
 * login account, and Login signs in to it. Facebook or Google tokens listed in SignApiTokens.txt
 * first link an account, then sign in to it. A refused sign-in gets SendErrorMessage with a
 * SignError byte, or no reply at all.
 */
using System.IO;
using Xunit;
using static Client;

public class SignInTests
{
    /// <summary>
    /// A Login reply is one type byte followed by the account from offset 1.
    /// </summary>
    static UserData Account(byte[] reply)
    {
        Assert.Equal((byte)SendMessageType.Login, reply[0]);
        return UserData.Deserialize(reply, 1);
    }

    static byte[] Error(SignError error) => new byte[] { (byte)SendMessageType.SendErrorMessage, (byte)error };

    [Theory]
    [InlineData("127.0.0.1 DE", CountryCode.DE)]
    [InlineData("127.0.0.2 FR", CountryCode.None)]
    public void GuestGetsANewAccountInTheCountryThatTheLookupAnswers(string lookupTable, CountryCode country)
    {
        using var server = new StartedServer(lookupTable: lookupTable);
        using var client = server.Connect();
        UserData guest = Account(client.Request(Message(ReceiveMessageType.Login, ProviderType.Guest)));
        // The first account on a fresh server gets ID 1.
        Assert.Equal((1L, ProviderType.Guest, country), (guest.ID, guest.Provider, guest.CountryCode));
        Assert.Matches("^Guest_[0-9]{8}$", guest.Nickname);
        Assert.Matches("^p_[0-9]{20}$", guest.Password);
    }

    [Fact]
    public void AutoSignsInWithIdAndPasswordAndRefusesAWrongPassword()
    {
        using var server = new StartedServer();
        var (first, guest) = server.Guest();
        first.Disconnect();
        using var client = server.Connect();
        // A wrong password gets InvalidCredentials.
        Assert.Equal(Error(SignError.InvalidCredentials), client.Request(Message(ReceiveMessageType.Login, ProviderType.Auto, guest.ID, "wrong")));
        Assert.Equal(guest.Nickname, Account(client.Request(Message(ReceiveMessageType.Login, ProviderType.Auto, guest.ID, guest.Password))).Nickname);

        // A second connection can sign in to the same account while the first is still open.
        using var second = server.Connect();
        Assert.Equal(guest.Nickname, Account(second.Request(Message(ReceiveMessageType.Login, ProviderType.Auto, guest.ID, guest.Password))).Nickname);
    }

    [Fact]
    public void RegisterMakesALoginAccountAndRefusesALoginThatIsTaken()
    {
        using var server = new StartedServer();
        var (client, guest) = server.Guest();
        // Register keeps the guest's ID and sets the provider to Login.
        UserData registered = Account(client.Request(Message(ReceiveMessageType.Login, ProviderType.Register, guest.ID, "Anna", "anna", "secret")));
        Assert.Equal((guest.ID, ProviderType.Login, "Anna", "anna", "secret"), (registered.ID, registered.Provider, registered.Nickname, registered.Login, registered.Password));

        var (other, otherGuest) = server.Guest();
        // A login already taken gets UsedLogin.
        Assert.Equal(Error(SignError.UsedLogin), other.Request(Message(ReceiveMessageType.Login, ProviderType.Register, otherGuest.ID, "Ann", "anna", "x")));

        // Registering an ID that is not this client's own account gets no reply and leaves the
        // nickname as Anna.
        other.Send(Message(ReceiveMessageType.Login, ProviderType.Register, guest.ID, "Eve", "eve", "x"));
        Assert.Null(other.ReceiveOrNull());
        Assert.Equal("Anna", other.UserInfo(guest.ID, out _, out _).Nickname);

        // Thirty letters, each two bytes in UTF-8, come back cut to 23 characters.
        string longNickname = new string('Ж', 30);
        Assert.Equal(longNickname.Substring(0, 23), Account(other.Request(Message(ReceiveMessageType.Login, ProviderType.Register, otherGuest.ID, longNickname, "zhenya", "x"))).Nickname);
    }

    [Fact]
    public void LoginFromAGuestSignsInAndRemovesTheGuest()
    {
        using var server = new StartedServer();
        var (first, account) = server.Guest();
        first.Request(Message(ReceiveMessageType.Login, ProviderType.Register, account.ID, "Anna", "anna", "secret"));
        first.Disconnect();

        var (client, guest) = server.Guest();
        // With Login, a wrong password gets InvalidProvider rather than InvalidCredentials.
        Assert.Equal(Error(SignError.InvalidProvider), client.Request(Message(ReceiveMessageType.Login, ProviderType.Login, "anna", "wrong")));
        // Signing in to anna removes the guest, so Auto with the guest's id and password then
        // fails.
        Assert.Equal(account.ID, Account(client.Request(Message(ReceiveMessageType.Login, ProviderType.Login, "anna", "secret"))).ID);
        Assert.Equal(Error(SignError.InvalidCredentials), client.Request(Message(ReceiveMessageType.Login, ProviderType.Auto, guest.ID, guest.Password)));
    }

    [Theory]
    [InlineData(ProviderType.Facebook, "fb")]
    [InlineData(ProviderType.Google, "google")]
    public void ATokenLinksTheAccountThenSignsInToIt(ProviderType provider, string loginPrefix)
    {
        using var server = new StartedServer();
        // The token table goes in the server's working folder, the folder it is read from.
        File.WriteAllText(Path.Combine(server.Folder, "SignApiTokens.txt"), $"{provider} token-1 1001 Anna\n");
        var (first, guest) = server.Guest();
        // The first use of a token links the guest: its ID stays, the login is the prefix plus the
        // provider's id, and the nickname is the first name.
        UserData linked = Account(first.Request(Message(ReceiveMessageType.Login, provider, "token-1")));
        Assert.Equal((guest.ID, provider, loginPrefix + "1001", "Anna"), (linked.ID, linked.Provider, linked.Login, linked.Nickname));
        first.Disconnect();

        var (client, otherGuest) = server.Guest();
        // An unknown token gets no reply.
        client.Send(Message(ReceiveMessageType.Login, provider, "unknown-token"));
        Assert.Null(client.ReceiveOrNull());
        // The known token used from another guest signs in to the linked account and removes that
        // guest.
        Assert.Equal(guest.ID, Account(client.Request(Message(ReceiveMessageType.Login, provider, "token-1"))).ID);
        Assert.Equal(Error(SignError.InvalidCredentials), client.Request(Message(ReceiveMessageType.Login, ProviderType.Auto, otherGuest.ID, otherGuest.Password)));
    }
}
