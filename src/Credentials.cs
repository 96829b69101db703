/*
 * Holds the username and password given to a CoreApi client alongside its AppId.
 */
namespace ValraTix
{
    public class Credentials
    {
        public string Username = "";

        public string Password = "";

        public Credentials(string Username, string Password)
        {
            this.Username = Username;

            this.Password = Password;
        }
    }
}
