using PDFNET;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFNETWorker.Tests
{
	/// <summary>
	/// Runs the worker's entry point in process as the WPF program starts it: arguments verbatim,
	/// stdout and stderr captured, the exit code returned.
	/// </summary>
	public static class Worker
	{
		/// <summary>
		/// The worker's work folder exists before any test clears a file in it.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void CreateWorkFolder() => Directory.CreateDirectory(AppPaths.tempDir);

		public static (int Code, string Out, string Err) Run(params string[] args)
		{
			var stdout = Console.Out;
			var stderr = Console.Error;
			var outWriter = new StringWriter();
			var errWriter = new StringWriter();
			Console.SetOut(outWriter);
			Console.SetError(errWriter);
			try
			{
				int code = Program.Main(args);
				return (code, outWriter.ToString(), errWriter.ToString());
			}
			finally
			{
				Console.SetOut(stdout);
				Console.SetError(stderr);
			}
		}

		/// <summary>
		/// A fresh folder for one test's files.
		/// </summary>
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "pdfnet-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
