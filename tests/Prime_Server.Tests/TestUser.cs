/*
 * Creates a uniquely named account by sending the real register, verify and login packets through
 * its own TestClient. It reads the verification key and the user ID straight from the database as
 * it goes, and Query gives tests direct SQL access.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MySql.Data.MySqlClient;
using Prime_Server;
using Xunit;

namespace Prime_Server.Tests
{
    /// <summary>
    /// An account made through the server's own packets, and the database as the server sees it.
    /// </summary>
    public class TestUser : IDisposable
    {
        /// <summary>
        /// Static, so every user in one run shares the suffix, while separate runs get different
        /// names from the time of day.
        /// </summary>
        private static readonly string run = DateTime.Now.ToString("HHmmssfff");
        public readonly string Name;
        public readonly string Password = "secret pass";
        public readonly string Email;
        /// <summary>
        /// The field initializer connects and sends the connection handshake before the constructor
        /// body runs.
        /// </summary>
        public TestClient Client = new TestClient();
        public int ID;

        /// <summary>Registers, verifies with the key from the database and, unless told not to, logs in.</summary>
        public TestUser(string name, bool logIn = true)
        {
            Name = name + run;
            Email = Name + "@mail.example.org";
            Register(Client, Name + "," + Password + "," + Email);
            // Waiting for this reply means the server has stored the account, so the database
            // reads that follow find its row.
            Client.Expect(ServerPackets.SVerificationRequired);
            ID = DatabaseQueries.FetchUserID(true, Name);
            // The key is read from the database instead of any mail, and the name and key are sent
            // as two strings.
            Client.Send(ClientPackets.CVerifyAccount, b => { b.WriteString(Name); b.WriteString(DatabaseQueries.GetVerificationKey(Name)); });
            Assert.True(Client.Expect(ServerPackets.SSendVerificationStatus).ReadBool());
            if (logIn)
                LogIn();
        }

        /// <summary>Sends CRegister with "username,password,email" and a PNG avatar.</summary>
        public static void Register(TestClient client, string account)
        {
            byte[] avatar = Png(Color.Teal);
            client.Send(ClientPackets.CRegister, b =>
            {
                b.WriteString(account);
                // The avatar's byte count goes before its bytes so the reader knows where the
                // image ends.
                b.WriteInteger(avatar.Length);
                b.WriteBytes(avatar);
            });
        }

        public ByteBuffer LogIn()
        {
            Client.Send(ClientPackets.CLogin, b => b.WriteString(Name + "," + Password));
            return Client.Expect(ServerPackets.SLoggedIn);
        }

        public static byte[] Png(Color color)
        {
            // A 4x4 bitmap with one coloured pixel keeps the PNG small but valid.
            using (Bitmap bitmap = new Bitmap(4, 4))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.SetPixel(1, 1, color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static object Query(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(DatabaseQueries.myConnString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
                // Gives the first column of the first row, or null if there is no row.
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Only the connection is closed, and the account stays in the database.
            Client.Dispose();
        }
    }
}
