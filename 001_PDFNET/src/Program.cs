using System;
using System.IO;
using iTextSharp.text.exceptions;
using Newtonsoft.Json;

namespace PDFNET
{
	/// <summary>
	/// PDFNETWorker: the console worker that the WPF program starts (Config.workerPath) for every PDF
	/// operation. Exit 0 on success, 3 when a password is needed or wrong, 1 for any other failure with a
	/// short message on stderr.
	/// </summary>
	public static class Program
	{
		public const int ExitPassword = 3;

		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("usage: PDFNETWorker <command> [arguments]");
				return 1;
			}
			try
			{
				Directory.CreateDirectory(AppPaths.tempDir);
				switch (args[0])
				{
					case "pdf2png-init": return PageCommands.Init(args);
					case "pdf2png-page": return PageCommands.Page(args);
					case "makeblankpage": return PageCommands.MakeBlankPage(args);
					case "merge": return DocumentCommands.Merge(args);
					case "paging": return DocumentCommands.Paging(args);
					case "2in1": return DocumentCommands.TwoInOne(args);
					case "imageonly": return DocumentCommands.ImageOnly(args);
					case "stamp": return StampCommand.Run(args);
					case "gettext": return TextCommands.GetText(args);
					case "gettagtext": return TextCommands.GetTagText(args);
					default:
						Console.Error.WriteLine("unknown command: " + args[0]);
						return 1;
				}
			}
			catch (Exception ex) when (ex is PasswordException || ex is BadPasswordException || ex is iTextSharp.text.pdf.BadPasswordException)
			{
				Console.Error.WriteLine("password needed or wrong: " + ex.Message);
				return ExitPassword;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}

		/// <summary>
		/// Splits "{path}?{password}" at the first '?'; without one the whole text is the path.
		/// </summary>
		public static (string Path, string Password) SplitPathPassword(string arg)
		{
			int i = arg.IndexOf('?');
			return i < 0 ? (arg, "") : (arg.Substring(0, i), arg.Substring(i + 1));
		}

		/// <summary>
		/// The argument at index, or fails with a message naming what is missing.
		/// </summary>
		public static string Arg(string[] args, int index, string name)
		{
			if (args.Length <= index) throw new ArgumentException(args[0] + ": missing argument " + name);
			return args[index];
		}

		/// <summary>
		/// Writes path through a temporary file beside it and moves it into place, so a failed or killed
		/// write leaves nothing half-written there.
		/// </summary>
		public static void WriteAtomic(string path, Action<Stream> write)
		{
			string tmp = path + "." + Path.GetRandomFileName() + ".tmp";
			try
			{
				using (var stream = new FileStream(tmp, FileMode.CreateNew)) write(stream);
				File.Move(tmp, path, true);
			}
			finally
			{
				if (File.Exists(tmp)) File.Delete(tmp);
			}
		}

		public static void WriteJson(string path, object value)
		{
			WriteAtomic(path, stream =>
			{
				using var writer = new StreamWriter(stream);
				writer.Write(JsonConvert.SerializeObject(value));
			});
		}
	}

	/// <summary>
	/// A document needs a password that was not given, or the given one is wrong (exit 3).
	/// </summary>
	public class PasswordException : Exception
	{
		public PasswordException(string message) : base(message) { }
	}
}
