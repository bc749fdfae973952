using Prime_Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace GlyphsOnline_Server
{
    class HandleImages
    {
		/// <summary>
		/// This is the same dictionary instance as ClientManager.clients, so it sees every add and
		/// remove, and it can be enumerated while clients come and go.
		/// </summary>
		public static ConcurrentDictionary<int, Client> clients = ClientManager.clients;

		/// <summary>
		/// The sending connection is skipped, so it never receives its own image.
		/// </summary>
		public static void SendImageToClients(byte[] imgData, int length, int connectionID)
		{
			foreach (KeyValuePair<int, Client> pair in clients)
			{
				if(pair.Key != connectionID)
				{
					DataSender.SendImageData(imgData, length, pair.Key);
				}
			}
		}

		public static void LoadImage(byte[] imgData, int length, int connectionID)
		{
			foreach (KeyValuePair<int, Client> pair in clients)
			{
				if (pair.Key != connectionID)
				{
					DataSender.SendImageData(imgData, length, pair.Key);
				}
			}

			

			ImageConverter converter = new ImageConverter();

			Bitmap fetchedImage = (Bitmap)converter.ConvertFrom(imgData);
			fetchedImage.Dispose();

		}

		public static void ApproveImage(Image img, string imgName)
		{
			string path = AppDomain.CurrentDomain.BaseDirectory;
			// A file with the same name in the application directory is overwritten.
			img.Save(path + "\\" + imgName + ".png", ImageFormat.Png);
		}

	}
}
