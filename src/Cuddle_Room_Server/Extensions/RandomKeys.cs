/*
 * Builds random strings of uppercase letters and digits, each character drawn from a cryptographic
 * random generator.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Cuddle_Room_Server.Extensions
{
    class RandomKeys
	{
		private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
		public static string RandomString(int length)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			return new string(Enumerable.Repeat(chars, length)
				.Select(s => s[NextIndex(s.Length)]).ToArray());
		}

		private static int NextIndex(int max)
		{
			byte[] bytes = new byte[4];
			// Rejection sampling keeps the indexes equally likely: for max 36, uint.MaxValue % 36
			// is 3, so limit is 4294967292 and the four highest values are drawn again.
			uint limit = uint.MaxValue - uint.MaxValue % (uint)max;
			uint value;
			do
			{
				random.GetBytes(bytes);
				value = BitConverter.ToUInt32(bytes, 0);
			} while (value >= limit);
			return (int)(value % (uint)max);
		}
	}
}
