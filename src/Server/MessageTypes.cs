/// <summary>
/// Byte-sized codes for the kinds of message received and sent, login providers, sign-in errors,
/// leaderboard periods and leaderboard rewards. Each member is numbered by its place, counting from
/// zero, so inserting or reordering members changes the codes.
/// </summary>
public enum ReceiveMessageType : byte
{
    Heartbeat,
    CheckVersion,
    Login,
    GetFreeCoin,
    GetFriendInfo,
    FriendshipOffer,
    FriendshipAccept,
    FriendshipReject,
    RemoveFriend,
    UpdateUser,
    GetUserInfo,
    GetLeaderboard,
    ChangeServer,
    SendFeedback,
    FindUserByName
}

/// <summary>
/// These are numbered apart from ReceiveMessageType, so Login is 1 here but 2 there.
/// </summary>
public enum SendMessageType : byte
{
    SetVersionResponse,
    Login,
    SendErrorMessage,
    GetFreeCoinResponse,
    GetFriendInfo,
    FriendshipOffer,
    FriendshipAccept,
    RemoveFriend,
    GetUserInfo,
    GetLeaderboard,
    FindUserResult,
    UpdateUserInfo,
    UpdateUser
}

public enum ProviderType : byte
{
    Auto,
    Guest,
    Login,
    Register,
    Facebook,
    Google,
    Random
}

public enum SignError : byte
{
    InvalidCredentials,
    UsedLogin,
    InvalidProvider
}

public enum LeaderboardType : byte
{
    Daily,
    Weakly,
    Seasonly,
    AllTime
}

/// <summary>
/// There are three places for each period, so Leaderboard_Weekly_1 is 3 and Leaderboard_Seasonly_3
/// is 8.
/// </summary>
public enum RewardType : byte
{
    Leaderboard_Daily_1,
    Leaderboard_Daily_2,
    Leaderboard_Daily_3,
    Leaderboard_Weekly_1,
    Leaderboard_Weekly_2,
    Leaderboard_Weekly_3,
    Leaderboard_Seasonly_1,
    Leaderboard_Seasonly_2,
    Leaderboard_Seasonly_3
}
