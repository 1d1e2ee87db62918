// A plain stand-in for the Facebook and Google sign-in services, which are not rebuilt. It answers a token from
// the table file SignApiTokens.txt in the working folder, one line a token: provider token id name (Facebook or
// Google; the name is the user's first name), and an error for a token it doesn't hold.
using System;
using System.IO;

public static class SignApi
{
    public const string TableFile = "SignApiTokens.txt";

    public static readonly Provider Facebook = new Provider("Facebook");
    public static readonly Provider Google = new Provider("Google");

    public class UserResponse
    {
        public string id;
        public string first_name;
        public string given_name;
    }

    public class Provider
    {
        readonly string name;

        internal Provider(string name) { this.name = name; }

        public void GetUserData(string token, Action<UserResponse, string> callback)
        {
            if (File.Exists(TableFile))
            {
                foreach (string line in File.ReadAllLines(TableFile))
                {
                    string[] cells = line.Split(' ', 4);
                    if (cells.Length == 4 && cells[0] == name && cells[1] == token)
                    {
                        callback(new UserResponse { id = cells[2], first_name = cells[3], given_name = cells[3] }, null);
                        return;
                    }
                }
            }
            callback(null, $"{name}: invalid token");
        }
    }
}
