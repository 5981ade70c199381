// Stand-in for the game's UserInfo (game): the local user's platform id (settable by the host or a test).
using Splatform;

public class UserInfo
{
    private static readonly UserInfo s_local = new UserInfo { UserId = new PlatformUserID("Steam_1") };

    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => s_local;
}
