/*
 * Acts as the server's data layer: static methods query MySQL and read image files for accounts,
 * login, verification, friends, chat, character profiles and permissions. Most of them send their
 * results straight to a client through DataSender by connection ID instead of returning them. The
 * shared sessions map ties connection IDs to user IDs. LoginQuery fills it and Logout and
 * RemoveUserSession remove entries, while friend and chat code resolves users through it, so those
 * calls expect the connection to have logged in first. Account creation runs in order: insert, key
 * creation, avatar save, then the verification email. Most failures are caught and logged, leaving
 * callers with 0, an empty string or no message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Cuddle_Room_Server.Extensions;
using MySql.Data.MySqlClient;






namespace Prime_Server

{
    /// <summary>
    /// All fields and methods are static, so the maps below are one shared copy for the whole
    /// process and every caller sees the same state.
    /// </summary>
    class DatabaseQueries
    {


        /// <summary>
        /// Maps an account ID to a one-entry dictionary, from that account's username to its whole
        /// row joined with commas. PreloadAccounts fills it.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> accounts = new Dictionary<int, Dictionary<string, string>>(); //accounts dictionary retrieved from table accounts
        public static Dictionary<int, string> accountProfiles = new Dictionary<int, string>();
        /// <summary>
        /// The key is the connection ID and the value is the logged-in user's ID. Nothing stops one
        /// user ID from appearing under several connections. The lookups by user ID
        /// (FetchUserSession, SearchUserConnection) return whichever matching connection the
        /// enumeration reaches first.
        /// </summary>
        public static ConcurrentDictionary<int, int> sessions = new ConcurrentDictionary<int, int>(); //user sessions storage, shared by the handlers on pool threads

        /// <summary>
        /// Read once, when the class is first used. A missing FlutterNetwork entry in the
        /// application config makes the indexer return null, so type initialisation fails and every
        /// member of the class becomes unusable.
        /// </summary>
        public static string myConnString = System.Configuration.ConfigurationManager.ConnectionStrings["FlutterNetwork"].ConnectionString; //the connection string to the database

        /// <summary>
        /// Loads every accounts row into the static accounts map, reading columns by position: 0
        /// ID, 1 username, 2 email, 3 password, 4 logged-in flag, 5 permission level, 6 banned
        /// flag.
        /// </summary>
        public static void PreloadAccounts()
        {
            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation

                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM accounts", myConnection); //mysql data handler to load accounts table
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                sda.Fill(dt); //Fill the detatble with the loaded sql

                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the accounts table and load accounts depending on table row keyword similarities
                    {
                        // int.Parse works on the cell's text, so a NULL or non-numeric cell
                        // throws. The catch below then stops loading, and the rows already added
                        // stay in the map.
                        int accountID = int.Parse(dr[0].ToString());
                        String accountUsername = dr[1].ToString();
                        String accountEmail = dr[2].ToString();
                        String accountPassword = dr[3].ToString();
                        int accountLoggedIn = int.Parse(dr[4].ToString());
                        int accountPermissionLevel = int.Parse(dr[5].ToString());
                        int accountBanned = int.Parse(dr[6].ToString());
                        // A row (7, ann, ann@x, h, 0, 1, 0) yields "7,ann,ann@x,h,0,1,0", stored
                        // below as accounts[7] = { "ann": that string }.
                        var accountValues = accountID + "," + accountUsername + "," + accountEmail + "," + accountPassword + "," + accountLoggedIn.ToString() + "," + accountPermissionLevel.ToString() + "," + accountBanned.ToString(); //format account data into csv
                        Dictionary<string, string> tempDict = new Dictionary<string, string>();                                                                                                                                                  //temp dictionary for loading accounts
                        tempDict.Add(accountUsername, accountValues); //temporarily store the formatted account data
                        // Dictionary.Add throws on an ID that is already present, and the map is
                        // never cleared first. A second call to PreloadAccounts therefore fails on
                        // its first row and the failure is only logged.
                        accounts.Add(accountID, tempDict); //add the temp account data to the actual accounts table
                    }
                }


                Console.WriteLine("Found " + accounts.Count + " accounts"); //account count


            }


            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }


        }

        public static void PreloadSessions()
        {

        }

        /// <summary>
        /// Builds the path avatars/avatar_&lt;id&gt;.png relative to the working directory, so ID
        /// 12 reads avatars/avatar_12.png.
        /// </summary>
        public static byte[] FetchUserAvatarBytes(int userID)
        {
            String avatarPictureDir = "avatars/avatar_" + userID + ".png";
            Console.WriteLine(avatarPictureDir);
            // An account can have no avatar file (LoginQuery allows it); it gets an empty avatar.
            return File.Exists(avatarPictureDir) ? File.ReadAllBytes(avatarPictureDir) : new byte[0];
        }

        /// <summary>
        /// Unlike FetchUserAvatarBytes, this has no existence check. A missing picture throws
        /// FileNotFoundException to the caller, and ProfilePicturePath can throw ArgumentException
        /// before that.
        /// </summary>
        public static byte[] FetchProfileAvatarBytes(int userID, String profileName)
        {
            String avatarPictureDir = ProfilePicturePath(userID, profileName);
            Console.WriteLine(avatarPictureDir);
            return File.ReadAllBytes(avatarPictureDir);
        }

        /// <summary>
        /// Keeps profile picture paths inside the profile_pictures folder under the working
        /// directory. baseDir is that folder's full path with exactly one trailing separator, so a
        /// sibling folder such as profile_pictures2 cannot pass the prefix test.
        /// </summary>
        private static string ProfilePicturePath(int userID, String profileName)
        {
            string baseDir = Path.GetFullPath("profile_pictures").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = "profile_pictures/pfp_" + userID + "_" + profileName + ".png";
            // Resolving the full path collapses any .. segments that the profile name brings in.
            // For user 5, the name "x/../../y" gives profile_pictures/pfp_5_x/../../y.png, which
            // resolves to the folder's parent and is rejected. The name "Ann" stays inside, and
            // the relative path is returned. The comparison ignores case.
            if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid profile name: " + profileName);
            return path;
        }

        /// <summary>
        /// Returns column 1 (the username) of the account with this ID. It returns an empty string
        /// when no row matches or the query fails, and the loop returns on its first row.
        /// </summary>
        public static String FetchUserNameByID(int userID)
        {
            String username = "";
            try
            {
                String strSQL = "SELECT * FROM accounts WHERE ID ='" + userID + "'"; //The SQL table selected
                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                foreach (DataRow row in dt.Rows)
                                {
                                    username = row[1].ToString();
                                    return username;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "FetchUserNameByID function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return username;
        }

        /// <summary>
        /// Only the username lookup is implemented. With username false, when no account matches,
        /// or when the query throws, the result is 0, and callers cannot tell that apart from an
        /// account whose ID is 0.
        /// </summary>
        public static int FetchUserID(bool username, String value)
        {
            int userID = 0;
            if (username)
            {
                try
                {
                    String strSQL = "SELECT ID FROM accounts WHERE username = @username"; //The SQL table selected
                    using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                    {
                        myConnection.Open(); //open the connection for data creation
                        using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                        {
                            cmd.Parameters.AddWithValue("@username", value);
                            using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                            {
                                DataTable dt = new DataTable();
                                dt.Load(rd);

                                if (dt.Rows.Count > 0)
                                {
                                    foreach (DataRow row in dt.Rows)
                                    {
                                        // The first row wins. If usernames were duplicated, the
                                        // row order the server returns would decide which ID comes
                                        // back.
                                        userID = int.Parse(row[0].ToString());
                                        return userID;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ColorCoding.WriteColoredLines(new string[] { "FetchUserID function Failed: " + e.Message }, ConsoleColor.Red);
                }
            }
            return userID;
        }

        /// <summary>
        /// Returns the user ID stored for this connection. The loop exits only on a value equal to
        /// sessions[connectionID], which it always finds when the key exists, so the result is that
        /// value. When the map is empty the loop body never runs and 0 comes back. When the map has
        /// entries but not this connection, the indexer throws KeyNotFoundException.
        /// </summary>
        public static int FetchUserIDBySession(int connectionID)
        {
            int userID = 0;
            foreach (var session in sessions.Values)
                if (sessions[connectionID] == session)
                {
                    userID = session;
                    return userID;
                }
            return userID;
        }

        /// <summary>
        /// When no session holds this user ID, FirstOrDefault yields the default pair with key 0.
        /// The ContainsKey test then fails, or it finds a real connection 0; either way 0 is
        /// returned, meaning no live connection. With a match, the first matching connection ID is
        /// returned.
        /// </summary>
        public static int FetchUserSession(int userID)
        {
            if (sessions.ContainsKey(sessions.FirstOrDefault(x => x.Value == userID).Key))
                return sessions.FirstOrDefault(x => x.Value == userID).Key;
            else
                return 0;
        }

        /// <summary>
        /// TryRemove does nothing for a connection without a session, so calling it twice for the
        /// same connection does not throw.
        /// </summary>
        public static void RemoveUserSession(int connectionID)
        {
            sessions.TryRemove(connectionID, out _);
        }


        /// <summary>
        /// Resolves the username to an ID with FetchUserID, then returns column 1 of the first
        /// account_verification_keys row for that ID. An unknown name is looked up as ID 0. No row,
        /// or a failed query, gives an empty string.
        /// </summary>
        public static String GetVerificationKey(String username)
        {
            string key = "";
            try
            {
                String strSQL = "SELECT * FROM account_verification_keys WHERE ID ='" + DatabaseQueries.FetchUserID(true, username) + "'"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                foreach (DataRow row in dt.Rows)
                                {
                                    key = row[1].ToString();
                                    return key;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "GetVerificationKey function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return key;
        }

        /// <summary>
        /// Checks a code the user typed against the stored key and answers the client with a true
        /// or false verification status. A match marks the account verified before the positive
        /// status is sent, so a login retried after the true reply passes LoginQuery's verified
        /// check.
        /// </summary>
        public static void SubmitVerification(String code, String username, int connectionID)
        {
            try
            {
                int userID = FetchUserID(true, username);
                // The code is compared exactly through a parameter. An unknown username makes
                // FetchUserID return 0, so the row looked up is the one for ID 0.
                String strSQL = "SELECT * FROM account_verification_keys WHERE ID ='" + userID + "' AND verification_key = @code"; //The SQL table selected
                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        cmd.Parameters.AddWithValue("@code", code);
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                VerifyAccount(userID);
                                DataSender.SendVerificationStatus(connectionID, true);
                            }
                            else
                            {
                                DataSender.SendVerificationStatus(connectionID, false);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "SubmitVerification function Failed: " + e.Message }, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Sets to 1 the verified flag that LoginQuery reads at ordinal 6. The UPDATE runs through
        /// ExecuteReader, and the empty loop drains the reader before it is disposed.
        /// </summary>
        public static void VerifyAccount(int userID)
        {
            try
            {
                String strSQL = "UPDATE accounts SET verified = '1' WHERE ID = '" + userID + "';";
                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation

                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                    {
                        ColorCoding.WriteColoredLines(new string[] { "Account Verified: " + userID }, ConsoleColor.Green);
                        while (rd.Read())
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "VerifyAccount function Failed: " + e.Message }, ConsoleColor.Red);
            }

        }


        /// <summary>
        /// Finds accounts whose username contains the given text and sends each match to the client
        /// as its own search result, together with that account's avatar.
        /// </summary>
        public static void SearchProfile(String username, int connectionID)
        {

            Dictionary<string, byte[]> profiles = new Dictionary<string, byte[]>();

            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation

                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM accounts WHERE username LIKE @username", myConnection); //mysql data handler to load accounts table
                // Wrapping the text in % makes this a substring match: "an" matches both "ann" and
                // "dana". A % or _ typed by the user still acts as a LIKE wildcard, and an empty
                // search matches every account.
                sda.SelectCommand.Parameters.AddWithValue("@username", "%" + username + "%");
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                sda.Fill(dt); //Fill the detatble with the loaded sql
                myConnection.Close();

                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the accounts table and load accounts depending on table row keyword similarities
                    {
                        int accountID = int.Parse(dr[0].ToString());
                        String accountUsername = dr[1].ToString();
                        // There is no existence check here, unlike FetchUserAvatarBytes. An
                        // account without an avatar file throws, the catch logs it, and the
                        // matches after it are not sent.
                        byte[] avatar_picture = File.ReadAllBytes("avatars/avatar_" + accountID + ".png");
                        DataSender.SendSearchUserResults(accountUsername, avatar_picture, connectionID);
                    }
                }
            }
            catch (Exception e)
            { Console.WriteLine(e.Message); }
        }


        public static void LoadViewSections(int connectionID)
        {

            Dictionary<string, byte[]> viewDictionary = new Dictionary<string, byte[]>();

            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation

                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM view_sections ORDER BY id DESC", myConnection); //mysql data handler to load accounts table
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                sda.Fill(dt); //Fill the detatble with the loaded sql
                myConnection.Close();

                List<(String, byte[])> viewStorage = new List<(String, byte[])>();

                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the accounts table and load accounts depending on table row keyword similarities
                    {
                        String sectionName = dr[1].ToString();
                        String sectionFileName = dr[2].ToString();
                        // Column 2 names a PNG in the views folder without its extension: a file
                        // name of "home" reads views/home.png. A missing file throws into the
                        // catch and ends the loop.
                        byte[] sectionContent = File.ReadAllBytes("views/" + sectionFileName + ".png");

                        viewStorage.Add((sectionName, sectionContent));
                    }
                }
            }
            catch (Exception e)
            { Console.WriteLine(e.Message); }
        }

        /// <summary>
        /// Returns one flag from the account's account_permissions row, picking the column whose
        /// ordinal equals the enum value. CAN_SPEAK reads column 1, CAN_BAN column 8 and CAN_LOG_IN
        /// column 11. Only the first row is read. No row, or a value outside the listed enum
        /// members, gives 0.
        /// </summary>
        public static int GetAccountPermission(int userID, AccountPermission permission, int connectionID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            int result = 0;
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM account_permissions WHERE accID = '" + userID + "' ", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            // Read is called before HasRows is tested. HasRows reports whether the result set has
            // any row regardless of that call, and on an empty set the GetInt32 reads are skipped.
            reader.Read();
            if (reader.HasRows)
            {
                if (permission == AccountPermission.CAN_SPEAK)
                    result = reader.GetInt32(1);
                if (permission == AccountPermission.CAN_EMOTE)
                    result = reader.GetInt32(2);
                if (permission == AccountPermission.CAN_MOVE)
                    result = reader.GetInt32(3);
                if (permission == AccountPermission.CAN_ANNOUNCE)
                    result = reader.GetInt32(4);
                if (permission == AccountPermission.CAN_MUTE)
                    result = reader.GetInt32(5);
                if (permission == AccountPermission.CAN_INVITE)
                    result = reader.GetInt32(6);
                if (permission == AccountPermission.CAN_KICK)
                    result = reader.GetInt32(7);
                if (permission == AccountPermission.CAN_BAN)
                    result = reader.GetInt32(8);
                if (permission == AccountPermission.CAN_USE_ASSETS)
                    result = reader.GetInt32(9);
                if (permission == AccountPermission.CAN_POST_ASSETS)
                    result = reader.GetInt32(10);
                if (permission == AccountPermission.CAN_LOG_IN)
                    result = reader.GetInt32(11);

                reader.Close();
                myConnection.Close();
                return result;
            }
            reader.Close();
            myConnection.Close();
            return 0;
        }

        /// <summary>
        /// Bans the account that owns a named character. Only the BAN action is acted on, and only
        /// when the acting account's CAN_BAN flag is exactly 1.
        /// </summary>
        public static void TakeActionOnAccount(AccountAction action, int accountTakingAction, string characterReceivingAction, int connectionID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            if (action == AccountAction.BAN && GetAccountPermission(accountTakingAction, AccountPermission.CAN_BAN, connectionID) == 1)
            {
                MySqlCommand cmd = new MySqlCommand("SELECT * FROM accounts WHERE ID = (SELECT userID FROM profiles WHERE name = @name)", myConnection); //Select account trough character name (will work for nicknames too. We dont want to ban the character but the account holder)
                cmd.Parameters.AddWithValue("@name", characterReceivingAction);
                myConnection.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                // Column 0 of the matched accounts row is the ID passed to BanPlayerAccount, with
                // the acting account recorded as the banner.
                reader.Read();
                if (reader.HasRows)
                {
                    BanPlayerAccount(reader.GetInt32(0), accountTakingAction);
                }
                else
                {
                    Console.Write("no player with that username has a proper accountID, remove character manually... Unless you think this is a mistake, then contact Pelvelin");
                }
                reader.Close();
                myConnection.Close();
            }

        }

        /// <summary>
        /// Ends the session for this connection. Afterwards the session lookups no longer find this
        /// connection, and friend or chat calls from it stop resolving a user.
        /// </summary>
        public static void Logout(int connectionID)
        {
            sessions.TryRemove(connectionID, out _);
        }

        /// <summary>
        /// Authenticates a connection and, on success, registers its session and streams the
        /// account's data. The checks run in order: the account exists, the password matches the
        /// stored hash, the account is verified, and the account is not banned. The first failure
        /// sends its own message and ends the login.
        /// </summary>
        public static void LoginQuery(bool skipCountComfirmation, String username, String password, int connectionID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM accounts WHERE username = @username", myConnection);
            cmd.Parameters.AddWithValue("@username", username);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            // CreateAccount refuses usernames that are already taken, so only the first matching
            // row is read.
            reader.Read();
            if (reader.HasRows)
            {


                // Reads by ordinal: 0 is the ID, 2 the stored hash, 4 the ban flag and 6 the
                // verified flag. Changing the column order of accounts silently changes what these
                // values hold.
                int user_ID = reader.GetInt32(0);
                int istatus_banned = reader.GetInt32(4);
                string hash = reader.GetString(2);                                                       //get password
                int verified = reader.GetInt32(6);
                // The hash check comes first, so only someone who knows the password learns that
                // an account is unverified or banned. A wrong password gets the same SendLoginBad
                // reply as an unknown username.
                if (EncryptionHelper.VerifyHashedPassword(hash, password))                      //compare password to hashed password
                {
                    if (verified != 1)
                    {
                        DataSender.SendVerificationRequiredMsg(connectionID);
                        myConnection.Close();
                        return;
                    }
                    Console.WriteLine("We are verified");
                    if (istatus_banned == 1)
                    {
                        DataSender.SendBannedMsg("Account Banned:", "This account has been perminantly suspended.", connectionID);
                        myConnection.Close();
                        return;
                    }
                    Console.WriteLine("We are not banned");

                    // Both success paths register the session, send LoginOK and stream the data.
                    // They differ only in whether the avatar bytes or an empty array are sent.
                    String avatarPictureDir = "avatars/avatar_" + user_ID + ".png";
                    if (File.Exists(avatarPictureDir))
                    {

                        Console.WriteLine("We have an avatar");
                        byte[] temp_avatar = File.ReadAllBytes(avatarPictureDir);
                        ((IDictionary<int, int>)sessions).Add(connectionID, user_ID);
                        Console.WriteLine("Done Loading: Authorizing Log In");
                        DataSender.SendLoginOK("", user_ID, username, temp_avatar, connectionID);
                        SendCountsAndData(user_ID, connectionID);
                        myConnection.Close();
                        return;
                    }
                    else if (!File.Exists(avatarPictureDir))
                    {
                        Console.WriteLine("No Avatar");
                    }

                    Console.WriteLine("user logged in with username " + reader.GetString(1));              //return login was successful
                    ((IDictionary<int, int>)sessions).Add(connectionID, user_ID);
                    DataSender.SendLoginOK("", user_ID, username, new byte[0], connectionID);
                    SendCountsAndData(user_ID, connectionID);
                    myConnection.Close();
                    return;

                }
                else
                {
                    DataSender.SendLoginBad(connectionID);                                                        //Send Data back to initialized client with login information
                }

            }
            else
                DataSender.SendLoginBad(connectionID);
            myConnection.Close();

        }

        /// <summary>
        /// Sends the five totals in one counts message first. The loaders then push friends, friend
        /// requests, view sections and profiles, mostly as individual messages.
        /// </summary>
        public static void SendCountsAndData(int userID, int connectionID)
        {
            int friendRequestsCount = GetReceivedFriendRequestCount(userID);
            int sentFriendRequestsCount = GetSentFriendRequestCount(userID);
            int friendCount = GetFriendCount(userID);
            int profileCount = GetProfileCount(userID);
            int viewSectionsCount = GetViewSectionsCount();
            Console.WriteLine("Rec:" + friendRequestsCount);
            Console.WriteLine("Sent:" + sentFriendRequestsCount);
            Console.WriteLine("Friends:" + friendCount);
            Console.WriteLine("View Sections: " + viewSectionsCount);
            DataSender.SendDataCounts(friendCount, friendRequestsCount, sentFriendRequestsCount, profileCount, viewSectionsCount , connectionID);
            DatabaseQueries.LoadFriends(userID, connectionID);
            DatabaseQueries.LoadFriendRequests(userID, connectionID);
            DatabaseQueries.LoadViewSections(connectionID);
            DatabaseQueries.LoadProfiles(userID, connectionID);
        }

        //Ban Account
        public static void BanPlayerAccount(int banID, int bannerID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            try
            {
                myConnection.Open();
                MySqlCommand cmdd = new MySqlCommand("UPDATE accounts SET banned = '1', banner = '" + bannerID + "' WHERE ID = '" + banID + "';", myConnection);
                cmdd.ExecuteNonQuery();
                Console.WriteLine("account with ID" + banID + "banned by account with ID " + bannerID);
            }
            catch (Exception e)
            { Console.WriteLine("Could not execute query " + e); }
            finally
            {
                myConnection.Close();
            }


        }

        /// <summary>
        /// msg holds "username,password,email" split on commas, so none of the three may contain a
        /// comma, and any extra fields are ignored. Fewer than three fields throws
        /// IndexOutOfRangeException here, before the try, so the exception reaches the caller.
        /// </summary>
        public static void CreateAccount(String msg, byte[] avatarBytes, int connectionID)
        {
            String username = msg.Split(',')[0];
            String password = msg.Split(',')[1];
            String email = msg.Split(',')[2];

            // The password is hashed before any lookup, and only the hash is passed on to
            // ExecuteAccountCreation.
            String hashedPassword = EncryptionHelper.HashPassword(password);
            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation
               String editedEmail = email.Replace('.', '~'); 
                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM accounts WHERE username = @username", myConnection); //mysql data handler to load accounts table
                sda.SelectCommand.Parameters.AddWithValue("@username", username);
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                MySqlDataAdapter sda1 = new MySqlDataAdapter("SELECT * FROM accounts WHERE email = @email", myConnection); //mysql data handler to load accounts table
                sda1.SelectCommand.Parameters.AddWithValue("@email", editedEmail);
                DataTable dt1 = new DataTable(); //create the datatable that will retrieve the sql
                // Both lookups run one after the other on the same open connection, which is
                // closed before any reply is chosen.
                sda.Fill(dt); //Fill the datatable with the loaded sql
                sda1.Fill(dt1);
                myConnection.Close();
                // Any match stops the creation, and the reply names which field is taken, or both.
                if (dt.Rows.Count > 0 || dt1.Rows.Count > 0)
                {
                    if (dt.Rows.Count > 0 && dt1.Rows.Count > 0)
                        DataSender.SendEmailAndUserTaken(connectionID);
                    else if (dt.Rows.Count > 0)
                    {
                        DataSender.SendUsernameTaken(connectionID);
                    }
                    else if (dt1.Rows.Count > 0)
                    {
                        DataSender.SendEmailTaken(connectionID);
                    }
                }
                else
                {
                    // The order matters: the key row and the avatar file both need the ID the
                    // insert assigns, and each step fetches that ID again by username.
                    DatabaseQueries.ExecuteAccountCreation(username, hashedPassword, email);
                    DatabaseQueries.ExecuteKeyCreation(username);
                    // Decoding happens after the account and key already exist. Bytes that are not
                    // an image throw here and the catch only logs it, so the account stays
                    // unverified and no email is sent.
                    Image dbImage = Image.FromStream(new MemoryStream(avatarBytes));
                    // The image is re-encoded as PNG whatever format the client sent, for example
                    // avatars/avatar_42.png for a new account with ID 42.
                    dbImage.Save("avatars/avatar_" + FetchUserID(true, username) + ".png", ImageFormat.Png);
                    dbImage.Dispose();
                    Console.WriteLine("Avatar Saved");
                    // GetVerificationKey reads back the key that ExecuteKeyCreation just stored.
                    // The mail goes to the email as typed, not to the '~' form kept in the table.
                    Server.EmailMessages.SendAccountVerification(username, email, DatabaseQueries.GetVerificationKey(username));
                    DataSender.SendVerificationRequiredMsg(connectionID);//verification required
                }
            }
            catch (Exception help)
            {
                Console.WriteLine(help);
            }
        }

        public static bool EmailTaken(String email)
        {
            return false;
        }

        /// <summary>
        /// Inserts the account with banned, banner, verified, permissions and strikes all set to 0.
        /// It therefore starts unverified, and LoginQuery asks for verification until VerifyAccount
        /// runs. There is no try here, so a failing insert throws into CreateAccount's catch.
        /// </summary>
        public static void ExecuteAccountCreation(String username, String pass, String email)
        {
            String command = "INSERT INTO accounts(username, password, email, banned, banner, verified, permissions, strikes) values(@username, @password, @email, 0, 0, 0, 0, 0);";
            MySqlConnection targetConnection = new MySqlConnection(myConnString); //Connect the connection server
            targetConnection.Open(); //open the connection for data creation
            MySqlCommand myCommand = new MySqlCommand(command, targetConnection);
            myCommand.Parameters.AddWithValue("@username", username);
            myCommand.Parameters.AddWithValue("@password", pass);
            // Stores the email with every '.' replaced by '~', the same form CreateAccount
            // searches for.
            myCommand.Parameters.AddWithValue("@email", email.Replace('.', '~'));
            myCommand.ExecuteNonQuery();
            Console.WriteLine("Account Saved");

            targetConnection.Close();
        }

        /// <summary>
        /// Creates the five-character verification key for an account that was just inserted,
        /// finding its ID again by username. An unknown username yields ID 0, and the key is then
        /// stored under 0. Errors are only logged.
        /// </summary>
        public static void ExecuteKeyCreation(String username)
        {
            Console.WriteLine(RandomKeys.RandomString(10));
            int userID = FetchUserID(true, username);
            String verificationKey = RandomKeys.RandomString(5);
            string command = "INSERT INTO account_verification_keys (ID, verification_key)VALUES('" + userID + "', '" + verificationKey + "');";
            MySqlConnection targetConnection = new MySqlConnection(myConnString); //Connect the connection server
            try
            {
                targetConnection.Open(); //open the connection for data creation
                MySqlCommand myCommand = new MySqlCommand(command, targetConnection);
                myCommand.ExecuteNonQuery();
                Console.WriteLine("Key Created");
                targetConnection.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /*
         * news.txt file must be in this format
         * Title1|Description||Title2|Description||Title3|Description
         */
        public static void LoadNews(int connectionID)
        {
            string[] newsFile = File.ReadAllText(".\\FileQueries\\news.txt").Split('|');
        }

        /// <summary>
        /// Sends the user's friends in one message. A friendships row counts whichever side the
        /// user is on, and the friend is the other side.
        /// </summary>
        public static void LoadFriends(int userID, int connectionID)
        {
            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation
                int friendCount = 1;
                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM friendships WHERE sender_id='" + userID + "' OR receiver_id='" + userID + "'", myConnection); //mysql data handler to load accounts table
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                List<Tuple<int, string, byte[]>> friendCollection = new List<Tuple<int, string, byte[]>>();
                sda.Fill(dt); //Fill the datatable with the loaded sql
                myConnection.Close();
                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the friendsTable and load accounts depending on table row keyword similarities
                    {
                        friendCount++;
                        int senderID = int.Parse(dr[1].ToString());
                        int receiverID = int.Parse(dr[2].ToString());
                        // If user 3 sent the request to user 8, the row (3, 8) gives friend 8 when
                        // loading user 3 and friend 3 when loading user 8.
                        if (senderID == userID)
                        {
                            int temp_userID = receiverID;
                            // Each friend costs one more query for the name and one file read for
                            // the avatar. A friend without an avatar file is sent with empty
                            // bytes.
                            string temp_username = FetchUserNameByID(receiverID);
                            byte[] temp_bytes = FetchUserAvatarBytes(receiverID);
                            Tuple<int, string, byte[]> tempTuple = new Tuple<int, string, byte[]>(temp_userID, temp_username, temp_bytes);
                            friendCollection.Add(tempTuple);

                        }
                        else
                        {
                            int temp_userID = senderID;
                            string temp_username = FetchUserNameByID(senderID);
                            byte[] temp_bytes = FetchUserAvatarBytes(senderID);
                            Tuple<int, string, byte[]> tempTuple = new Tuple<int, string, byte[]>(temp_userID, temp_username, temp_bytes);
                            friendCollection.Add(tempTuple);
                        }
                    }
                    // This is sent only when rows exist, so a user with no friends gets no
                    // friendships message at all.
                    DataSender.SendFriendships(friendCollection,connectionID);
                }
            }
            catch (Exception or)
            {
                Console.WriteLine(or.Message);
            }

        }

        /// <summary>
        /// Pushes each pending request addressed to the user as a separate message. Column 1 is the
        /// sender ID and column 3 the message text.
        /// </summary>
        public static void LoadFriendRequests(int userID, int connectionID)
        {
            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation

                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM friend_requests WHERE receiver_id='" + userID + "'", myConnection); //mysql data handler to load accounts table
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql

                sda.Fill(dt); //Fill the datatable with the loaded sql
                myConnection.Close();

                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the accounts table and load accounts depending on table row keyword similarities
                    {
                        int senderID = int.Parse(dr[1].ToString());
                        string senderName = DatabaseQueries.FetchUserNameByID(senderID);
                        string senderMessage = dr[3].ToString();
                        // A sender without an avatar file gets an empty byte array, so a missing
                        // file does not stop the loop.
                        byte[] avatar_picture = FetchUserAvatarBytes(senderID);
                        DataSender.SendFriendRequest(senderID, connectionID, senderName, avatar_picture, senderMessage);
                        Console.WriteLine("Sent Friend Requests");
                    }

                }
            }
            catch (Exception oe)
            {
                Console.WriteLine(oe.Message);
            }
        }

        /// <summary>
        /// Accepts or declines the pending request from senderID to the user logged in on this
        /// connection. That user comes from the session map, so a connection without a session
        /// throws there and the catch logs it without changing anything.
        /// </summary>
        public static void FriendRequestResponse(int senderID, int connectionID, bool answer)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            try
            {

                int userID = FetchUserIDBySession(connectionID);
                if (answer)
                {
                    myConnection.Open();
                    // The friendship is made only from a pending request of senderID to this user.
                    MySqlCommand cmdd = new MySqlCommand("INSERT INTO friendships(sender_id, receiver_id) SELECT sender_id, receiver_id FROM friend_requests WHERE sender_id = @sender_id AND receiver_id = @receiver_id;", myConnection);
                    cmdd.Parameters.AddWithValue("@sender_id", senderID);
                    cmdd.Parameters.AddWithValue("@receiver_id", userID);
                    // The insert copies the pair from the request row, so it adds a friendship
                    // only while that request is still pending. The delete has to come after it:
                    // once the request is gone, the SELECT finds nothing and no friendship would
                    // be made.
                    cmdd.ExecuteNonQuery();
                    MySqlCommand cmdd1 = new MySqlCommand("DELETE FROM friend_requests WHERE sender_id='" + senderID + "' AND receiver_id='" + userID + "';", myConnection);
                    cmdd1.ExecuteNonQuery();
                    Console.WriteLine("New Friendship Made");
                    // The friend list is resent after accepting so the client gets the updated
                    // friends.
                    LoadFriends(userID, connectionID);
                }
                if (!answer)
                {
                    myConnection.Open();
                    // Declining only deletes the pending row, and no message goes back to either
                    // user.
                    MySqlCommand cmdd1 = new MySqlCommand("DELETE FROM friend_requests WHERE sender_id='" + senderID + "' AND receiver_id='" + userID + "';", myConnection);
                    cmdd1.ExecuteNonQuery();
                    Console.WriteLine("Friendship Denied");
                }
            }
            catch (Exception e)
            { Console.WriteLine("Could not execute query " + e); }
            finally
            {
                myConnection.Close();
            }
        }

        /// <summary>
        /// Stores a friend request from the connection's user to the named account, and pushes it
        /// live when the receiver is online. It skips the request when the same pair already has
        /// one pending.
        /// </summary>
        public static void SendFriendRequestQuery(String receiverName, String senderName, int senderCon, String message)
        {
            try
            {
                int receiverID = DatabaseQueries.FetchUserID(true, receiverName);
                // The sender's ID comes from the session, while senderName is taken from the
                // caller and is the name the receiver sees.
                int senderID = FetchUserIDBySession(senderCon);
                // This is 0 when the receiver has no session.
                int receiverCon = SearchUserConnection(receiverID);
                foreach (int connection in sessions.Keys)
                {
                    if (connection == receiverID)
                    {

                        Console.WriteLine(connection);
                    }
                }

                try
                {
                    MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                    myConnection.Open(); //open the connection for data creation

                    MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM friend_requests WHERE sender_id='" + senderID + "' AND receiver_id = '" + receiverID + "'", myConnection); //mysql data handler to load accounts table
                    DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                    sda.Fill(dt); //Fill the datatable with the loaded sql
                    // A repeat request from this sender to this receiver returns silently. The
                    // reverse direction is a separate row and is not checked.
                    if (dt.Rows.Count > 0) //Make sure we found results above 0
                    { myConnection.Close(); return; }
                    else
                    {
                        MySqlCommand cmdd = new MySqlCommand("INSERT INTO friend_requests(sender_id, receiver_id, message) values('" + senderID + "','" + receiverID + "', @message);", myConnection);
                        cmdd.Parameters.AddWithValue("@message", message);
                        cmdd.ExecuteNonQuery();
                        Console.WriteLine("Friend Request Saved");
                        myConnection.Close();
                        // The live push goes only to a receiver who currently has a session. An
                        // offline receiver sees the request through LoadFriendRequests at their
                        // next login.
                        if (FetchUserSession(receiverID) != 0)
                        {
                            byte[] avatar_picture = FetchUserAvatarBytes(senderID);
                            DataSender.SendFriendRequest(senderID, receiverCon, senderName, avatar_picture, message);
                        }

                    }
                }
                catch (Exception t) { Console.WriteLine(t.Message); }

            }
            catch (Exception y) { Console.WriteLine(y.Message); }
        }

        /// <summary>
        /// Returns true when the user has no family_members row and false when one exists, so true
        /// means the user is not yet in a family.
        /// </summary>
        public static bool CheckIfInfamily(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM family_members WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        public static void FormFamily(String[] userNames, string headName, string familyName, string familyDescription, int strictness, int schooling)
        {
            bool[] userNameLimiter = new bool[(userNames.Length)];
            for (int i = 0; i < userNameLimiter.Length; i++)
            {
                // An unknown name resolves to ID 0 and is checked as account 0.
                userNameLimiter[i] = (DatabaseQueries.CheckIfInfamily(FetchUserID(true, userNames[i])));
                Console.WriteLine(userNameLimiter[i]);
            }
            // The condition requires every entry to be true, meaning none of the listed users has
            // a family_members row.
            if (!userNameLimiter.Contains(false))
            {
                Console.WriteLine("All can form a family");
            }
            else
            {
                Console.WriteLine("Can't form family because a member is in a family.");
            }
        }

        /// <summary>
        /// Follows the same pattern as CheckIfInfamily, on school_members: true when the user has
        /// no row there.
        /// </summary>
        public static bool CheckIfInSchool(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM school_members WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        /// <summary>
        /// Follows the same pattern on adoption_listings: true when the user has no listing row,
        /// false when one exists.
        /// </summary>
        public static bool CheckIfHasAdoptionListing(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM adoption_listings WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        /// <summary>
        /// Follows the same pattern on daycare_members: true when no row exists for the user.
        /// </summary>
        public static bool CheckIfInDaycare(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM daycare_members WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        /// <summary>
        /// Follows the same pattern on babysitting_members: true when no row exists for the user.
        /// </summary>
        public static bool CheckIfInBabysitting(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM babysitting_members WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        /// <summary>
        /// Follows the same pattern on nannycare_members: true when no row exists for the user.
        /// </summary>
        public static bool CheckIfHasNanny(int userID)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM nannycare_members WHERE member_id = '" + userID + "'", myConnection);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return false;
            }
            reader.Close();
            myConnection.Close();
            return true;
        }

        /// <summary>
        /// Returns the first connection whose session holds this user ID, or 0 when none does.
        /// </summary>
        public static int SearchUserConnection(int userID)
        {
            int con = 0;
            foreach (int connection in sessions.Keys)
            {
                if (sessions[connection] == userID)
                {
                    con = connection;
                    return con;
                }
            }
            return con;
        }

        //Handy function for getting text in between 2 aspects of a string
        public static String GetBetween(string content, string startString, string endString)
        {
            // Returns the text after the first startString up to the next endString after it. For
            // content "id=[42];" with markers "[" and "]", start is 4, end is 6 and the result is
            // "42". A missing marker gives an empty string. If endString occurs only before
            // startString, IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
            int start = 0, end = 0;
            if (content.Contains(startString) && content.Contains(endString))
            {
                start = content.IndexOf(startString, 0) + startString.Length;
                end = content.IndexOf(endString, start);
                return content.Substring(start, end - start);
            }
            else
            {
                return string.Empty;
            }
        }


        /* SQL COUNT HANDLER FUNCTIONS */
        public static int GetFriendCount(int userID)
        {
            // Counts by loading every matching row into a DataTable; no rows and a failed query
            // both give 0. The OR counts a friendship whichever side the user is on, matching what
            // LoadFriends sends.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM friendships WHERE sender_id='" + userID + "' OR receiver_id='" + userID + "'"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                results = dt.Rows.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "LoadFriendCount function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }

        public static int GetProfileCount(int userID)
        {
            // Counts the user's character_profiles rows, which are the same rows LoadProfiles
            // sends one by one.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM character_profiles WHERE user_id='" + userID + "'"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                results = dt.Rows.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "LoadProfileCount function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }
        public static int GetReceivedFriendRequestCount(int userID)
        {
            // Counts requests waiting for this user's answer, which are the rows
            // LoadFriendRequests sends.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM friend_requests WHERE receiver_id='" + userID + "'"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                results = dt.Rows.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "GetReceivedFriendRequestCount function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }

        public static int GetSentFriendRequestCount(int userID)
        {
            // Counts requests this user sent that are still pending, because answering a request
            // deletes its row.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM friend_requests WHERE sender_id='" + userID + "'"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                results = dt.Rows.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "GetSentFriendRequestCount function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }

        public static int GetViewSectionsCount()
        {
            // Counts every view_sections row, with no per-user filter.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM view_sections"; //The SQL table selected

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    {
                        using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                        {
                            DataTable dt = new DataTable();
                            dt.Load(rd);
                            if (dt.Rows.Count > 0)
                            {
                                results = dt.Rows.Count;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "LoadFriendCount function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }

        public static int GetChannelMessageCount(int sender_id, int receiver_id)
        {
            // Counts the direct messages between two users in either direction. AND binds tighter
            // than OR, so the bracketed part reads (sender a and receiver b) or (sender b and
            // receiver a), and only rows with receiver_type 1 are counted.
            int results = 0;
            try
            {
                String strSQL = "SELECT * FROM chat_messages WHERE (sender_id = '" + sender_id + "' AND receiver_id = '" + receiver_id + "' OR sender_id = '" + receiver_id + "' AND receiver_id = '" + sender_id + "') AND receiver_type = '" + 1 + "'";

                using (MySqlConnection myConnection = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    myConnection.Open(); //open the connection for data creation
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, myConnection)) //cmd
                    using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                    {
                        DataTable dt = new DataTable();
                        dt.Load(rd);
                        if (dt.Rows.Count > 0)
                        {
                            results = dt.Rows.Count;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ColorCoding.WriteColoredLines(new string[] { "Get Channel Messages Count function Failed: " + e.Message }, ConsoleColor.Red);
            }

            return results;
        }

        /// <summary>
        /// Stores a chat message, then hands it to the chat handler with the sender's name, avatar
        /// and any link preview. Because the method is async void, the caller cannot await it, and
        /// exceptions after an await land in this method's own catch.
        /// </summary>
        public static async void SendMessage(int receiver_type, int sender_id, int receiver_id, int message_type, String message_content)
        {
            try
            {

                SortedList<int, Tuple<string, byte[]>> siteMetaData = new SortedList<int, Tuple<string, byte[]>>();
                // The new message's index is one past the pair's current count: with 3 earlier
                // messages between users 4 and 9, it gets index 4. The count always uses receiver
                // type 1, whatever receiver_type is passed in.
                int index = GetChannelMessageCount(sender_id, receiver_id) + 1;
                string command = "INSERT INTO chat_messages(message_index, receiver_type, receiver_id, sender_id, message_type, message_content) values('" + index + "','" + receiver_type + "','" + receiver_id + "','" + sender_id + "','" + message_type + "', @message_content);";
                MySqlConnection myConnection = new MySqlConnection(myConnString);
                myConnection.Open(); //open the connection for data creation
                MySqlCommand cmd = new MySqlCommand(command, myConnection);
                cmd.Parameters.AddWithValue("@message_content", message_content);
                cmd.ExecuteNonQuery();
                Console.WriteLine("Chat Message Saved");

                // This is 0 when the sender has no session.
                int sender_connection = FetchUserSession(sender_id);
                byte[] sender_avatar = FetchUserAvatarBytes(sender_id);
                string sender_name = FetchUserNameByID(sender_id);
                var words = message_content.Split(' ');
                foreach (var word in words)
                {
                    if ((word.StartsWith("https://") || word.StartsWith("http://")) && !siteMetaData.ContainsKey(index))
                    {

                        // The title and image are fetched one after the other, and the message is
                        // handed on only after both have finished.
                        var siteName = await Infinite_Roleplay_Server.Extensions.Helpers.GetURLTitle(word);
                        byte[] siteLogo = await Infinite_Roleplay_Server.Extensions.Helpers.GetURLImageBytes(word);
                        siteMetaData.Add(index, Tuple.Create(siteName, siteLogo));
                    }

                }

                GlyphsOnline_Server.ChatHandler.SendMessage(receiver_id, sender_id, sender_name, message_type, message_content, sender_connection, sender_avatar, siteMetaData);
                myConnection.Close();
            }
            catch (Exception e)
            { Console.WriteLine(e.Message); }
        }



        /// <summary>
        /// Sends the whole two-way history between sender_id and receiver_id in one message, with
        /// link previews keyed by each message's stored index. Like SendMessage, it is async void
        /// and reports failures only to the console.
        /// </summary>
        public static async void FetchChatHistory(int sender_id, int receiver_type, int receiver_id, int connectionID)
        {
            try
            {
                SortedList<int, Tuple<string, byte[]>> siteMetaData = new SortedList<int, Tuple<string, byte[]>>();
                List<Tuple<int, string, string>> Messages = new List<Tuple<int, string, string>>();
                string strSQL = "SELECT * FROM chat_messages WHERE (sender_id='" + sender_id + "' AND receiver_id='" + receiver_id + "' OR sender_id = '" + receiver_id + "' AND receiver_id ='" + sender_id + "') AND receiver_type='" + 1 + "'"; //The SQL table selected
                using (MySqlConnection cn = new MySqlConnection(myConnString)) //Connect the connection server
                {
                    cn.Open(); //open the connection for data creation

                    using (MySqlCommand cmd = new MySqlCommand(strSQL, cn)) //cmd
                    using (MySqlDataReader rd = cmd.ExecuteReader()) //ky
                    {
                        DataTable dt = new DataTable();
                        dt.Load(rd);
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                // Columns are read by position: 1 is the stored index, 4 the
                                // sender and 6 the content. Each message is sent as (sender ID,
                                // sender name, content), with one name lookup per message.
                                int message_index = int.Parse(dr[1].ToString());
                                int message_sender_id = int.Parse(dr[4].ToString());
                                int message_receiver_id = int.Parse(dr[3].ToString());
                                string message_sender_name = FetchUserNameByID(message_sender_id);
                                string message_content = dr[6].ToString();
                                Tuple<int, string, string> tempTuple = Tuple.Create(message_sender_id, message_sender_name, message_content);
                                Messages.Add(tempTuple);
                                var words = message_content.Split(' ');
                                foreach (var word in words)
                                {
                                    // As in SendMessage, there is one preview per message index.
                                    // Stored messages that share an index also share one preview
                                    // slot.
                                    if ((word.StartsWith("https://") || word.StartsWith("http://")) && !siteMetaData.ContainsKey(message_index))
                                    {

                                        var siteName = await Infinite_Roleplay_Server.Extensions.Helpers.GetURLTitle(word);
                                        byte[] siteLogo = await Infinite_Roleplay_Server.Extensions.Helpers.GetURLImageBytes(word);
                                        siteMetaData.Add(message_index, Tuple.Create(siteName, siteLogo));
                                    }

                                }
                            }
                            // An empty history sends nothing, so the client gets no reply for a
                            // conversation that has no messages yet.
                            DataSender.SendChatHistory(Messages, siteMetaData, connectionID);
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.Message);
            }
        }


        /// <summary>
        /// Creates a character profile unless the user already has one with this name. The picture
        /// is decoded and saved as PNG first, then the row is inserted. The finally block resends
        /// the profile list in every outcome: created, duplicate or failed.
        /// </summary>
        public static void CreateProfile(int userID, String name, String nickname, String race, String gender, String age, Int32 alignment, Int32 personality_1, Int32 personality_2, Int32 personality_3, Int32 body_type, Int32 body_form, String height, String weight, String afg, String skin_color, String hair_color, String l_eye_color, String r_eye_color, byte[] profile_picture_bytes, int connectionID)
        {
            try
            {
                if (!CheckIfUserProfileExists(userID, name))
                {
                    //Create profile picture
                    Image dbImage = Image.FromStream(new MemoryStream(profile_picture_bytes));
                    // Names that would put the file outside profile_pictures throw here before
                    // anything is written. The insert is skipped and the exception is logged.
                    string pfpDir = ProfilePicturePath(userID, name);
                    dbImage.Save(pfpDir, ImageFormat.Png);
                    dbImage.Dispose();
                    //Save Data
                    string command = "INSERT INTO character_profiles(user_id, name, nickname, race, gender, age, alignment, personality_1, personality_2, personality_3, body_type, body_form, height, weight, at_first_glance, skin_color, hair_color, l_eye_color, r_eye_color, profile_picture) values('" + userID + "', @name, @nickname, @race, @gender, @age, '" + alignment + "', '" + personality_1 + "', '" + personality_2 + "', '" + personality_3 + "', '" + body_type + "', '" + body_form + "', @height, @weight, @afg, @skin_color, @hair_color, @l_eye_color, @r_eye_color, @profile_picture);";
                    MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                    myConnection.Open(); //open the connection for data creation
                    MySqlCommand cmd = new MySqlCommand(command, myConnection);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@nickname", nickname);
                    cmd.Parameters.AddWithValue("@race", race);
                    cmd.Parameters.AddWithValue("@gender", gender);
                    cmd.Parameters.AddWithValue("@age", age);
                    cmd.Parameters.AddWithValue("@height", height);
                    cmd.Parameters.AddWithValue("@weight", weight);
                    cmd.Parameters.AddWithValue("@afg", afg);
                    cmd.Parameters.AddWithValue("@skin_color", skin_color);
                    cmd.Parameters.AddWithValue("@hair_color", hair_color);
                    cmd.Parameters.AddWithValue("@l_eye_color", l_eye_color);
                    cmd.Parameters.AddWithValue("@r_eye_color", r_eye_color);
                    // The stored value is the relative path, for example
                    // profile_pictures/pfp_5_Ann.png. FetchProfileAvatarBytes rebuilds that path
                    // from the user ID and name rather than reading it from this column.
                    cmd.Parameters.AddWithValue("@profile_picture", pfpDir);
                    cmd.ExecuteNonQuery();
                    myConnection.Close();
                }
                else
                {
                    DataSender.SendProfileExists(name, connectionID);
                }
            }
            catch (Exception o)
            {
                Console.WriteLine(o.Message);
            }
            finally
            {
                LoadProfiles(userID, connectionID);
            }
        }

        /// <summary>
        /// Sends each of the user's profiles as its own message, with the picture read from disk.
        /// Column 0 is the profile ID and column 2 the name.
        /// </summary>
        public static void LoadProfiles(int userID, int connectionID)
        {
            try
            {
                MySqlConnection myConnection = new MySqlConnection(myConnString); //Connect the connection server
                myConnection.Open(); //open the connection for data creation

                MySqlDataAdapter sda = new MySqlDataAdapter("SELECT * FROM character_profiles WHERE user_id='" + userID + "'", myConnection); //mysql data handler to load accounts table
                DataTable dt = new DataTable(); //create the datatable that will retrieve the sql
                sda.Fill(dt); //Fill the datatable with the loaded sql
                myConnection.Close();

                if (dt.Rows.Count > 0) //Make sure we found results above 0
                {
                    foreach (DataRow dr in dt.Rows) //Go through the accounts table and load accounts depending on table row keyword similarities
                    {
                        int profileID = int.Parse(dr[0].ToString());
                        string profileName = dr[2].ToString();
                        // A profile whose picture file is missing, or whose name fails the path
                        // check, throws here. The catch then ends the loop, and the remaining
                        // profiles are not sent.
                        byte[] avatar_picture = FetchProfileAvatarBytes(userID, profileName);
                        DataSender.SendProfile(profileID, profileName, avatar_picture, connectionID);
                        Console.WriteLine("Sent Profile");
                    }

                }
            }
            catch (Exception ow)
            {
                Console.WriteLine(ow.Message);
            }
        }

        /// <summary>
        /// Returns true when the user already has a profile row with this name. CreateProfile uses
        /// it to refuse duplicates before saving any picture.
        /// </summary>
        public static bool CheckIfUserProfileExists(int userID, String name)
        {
            MySqlConnection myConnection = new MySqlConnection(myConnString); //Open Connection
            MySqlCommand cmd = new MySqlCommand("SELECT * FROM character_profiles WHERE user_id = '" + userID + "' AND name = @name", myConnection);
            cmd.Parameters.AddWithValue("@name", name);
            myConnection.Open();
            MySqlDataReader reader = cmd.ExecuteReader();
            reader.Read();
            if (reader.HasRows)
            {

                reader.Close();
                myConnection.Close();
                return true;
            }
            reader.Close();
            myConnection.Close();
            return false;
        }

        /// <summary>
        /// These are the actions TakeActionOnAccount can be asked for; only BAN is tested there.
        /// </summary>
        public enum AccountAction
        {
            BAN = 1,
            MUTE = 2,
            MUTE_EMOTES = 3,
            KICK = 4,
            ROOT = 5,
        }

        /// <summary>
        /// Each value equals the account_permissions column ordinal that GetAccountPermission reads
        /// for it, from CAN_SPEAK at 1 to CAN_LOG_IN at 11. That mapping is written out in
        /// GetAccountPermission, so renumbering here alone does not move the columns read.
        /// </summary>
        public enum AccountPermission
        {
            CAN_SPEAK = 1,
            CAN_EMOTE = 2,
            CAN_MOVE = 3,
            CAN_ANNOUNCE = 4,
            CAN_MUTE = 5,
            CAN_INVITE = 6,
            CAN_KICK = 7,
            CAN_BAN = 8,
            CAN_USE_ASSETS = 9,
            CAN_POST_ASSETS = 10,
            CAN_LOG_IN = 11,
        }
    }
}
