/*
 * Wraps file writes, reads and copies, plus open and save dialogs, as static helpers. Write and
 * Read catch exceptions, log the stack trace via Trace, and signal failure by their return value.
 * The dialog helpers return null or false when the user cancels.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;

namespace Melsalio
{
	public static class Filer
	{
		public static bool Write(string path, string text)
		{
			Trace.WriteLine("Filer.Write " + path);
			try
			{
				using (StreamWriter sw = File.CreateText(path))
				{
					sw.Write(text);
				}
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.StackTrace);
				return false;
			}
		}

		public static string Read(string path)
		{
			Trace.WriteLine("Filer.Read " + path);
			// A missing file yields an empty string while a read error yields null, so callers can
			// tell the two apart.
			if (!File.Exists(path)) return "";
			try
			{
				return File.ReadAllText(path);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.StackTrace);
				return null;
			}
		}

		public static string Select(string type)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			if (type.Equals("image"))
			{
				ofd.Filter = "Image Files|*.jpg;*.png;*.gif";
			}
			ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			if (ofd.ShowDialog() != DialogResult.OK) return null;
			// Backslashes become forward slashes, so C:\a\b.png comes back as C:/a/b.png.
			return ofd.FileName.Replace('\\', '/');
		}

		public static bool Save(string file, string type, string text)
		{
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.FileName = file;
			if (type.Equals("csv")) sfd.Filter = "CSV Files|*.csv";
			sfd.InitialDirectory = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			if (sfd.ShowDialog() != DialogResult.OK) return false;
			if (sfd.FileName.Length == 0) return false;
			using (Stream fs = sfd.OpenFile())
			{
				byte[] bytes = Encoding.ASCII.GetBytes(text);
				fs.Write(bytes, 0, bytes.Length);
			}
			return true;
		}

		public static bool Copy(string file0, string file1)
		{
			if (!File.Exists(file0)) return false;
			// File.Copy without overwrite throws when the target exists, so an existing target is
			// deleted first; the result is whether the target exists after copying.
			if (File.Exists(file1)) File.Delete(file1);
			File.Copy(file0, file1);
			return File.Exists(file1);
		}

		public static void Delete(string file)
		{
			File.Delete(file);
		}
	}
}
