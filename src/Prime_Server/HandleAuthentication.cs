/*
 * Parses comma-joined login and character strings, clears session entries and deletes character
 * rows through MySQL.
 */
using System;
using System.Collections.Generic;
using Cuddle_Room_Server.Extensions;
using MySql.Data.MySqlClient;
using Prime_Server;

namespace Prime_Server
{
    class HandleAuthentication
    {

        public static void LoginAuthentication(string msg, int connectionID)
        {
            // Only the first two fields are used: "user1,pass1" gives user1 and pass1. A string
            // without a comma throws IndexOutOfRangeException.
            string[] strings = msg.Split(',');
            var username = strings[0];
            var password = strings[1];
            DatabaseQueries.LoginQuery(false, username, password, connectionID);
        }
        public static void AuthenticateLogout(int userID, int connectionID)
        {
            DatabaseQueries.sessions.TryRemove(connectionID, out _);
        }
        public static void CharacterCreation(string msg, int connectionID)
        {
            string[] strings = msg.Split(',');
            // int.Parse throws FormatException on a non-numeric field.
            int userID = int.Parse(strings[0]);
            var charName = strings[1];
            int charType = int.Parse(strings[2]);
            int avatar = int.Parse(strings[3]);
        }
        public static void CharacterDeletion(int UserID, int charID, int connectionID)
        {
            try
            {
                using (MySqlConnection myConnection = new MySqlConnection(DatabaseQueries.myConnString))
                {
                    myConnection.Open();
                    // Both id and user_id must match, so another user's character is left
                    // untouched; no match deletes nothing.
                    MySqlCommand cmd = new MySqlCommand("DELETE FROM character_profiles WHERE id = @id AND user_id = @user_id", myConnection);
                    cmd.Parameters.AddWithValue("@id", charID);
                    cmd.Parameters.AddWithValue("@user_id", UserID);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Errors are printed in red and not rethrown.
                ColorCoding.WriteColoredLines(new string[] { "CharacterDeletion function Failed: " + e.Message }, ConsoleColor.Red);
            }
        }
    }
}
