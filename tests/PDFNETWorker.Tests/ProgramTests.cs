/*
 * An unknown command must fail with a code other than 0 or 3 and name itself on stderr only.
 */
namespace PDFNETWorker.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void UnknownCommandFailsWithMessage()
		{
			var (code, stdout, stderr) = Worker.Run("no-such-command");
			Assert.NotEqual(0, code);
			Assert.NotEqual(3, code);
			Assert.Equal("", stdout);
			Assert.Contains("no-such-command", stderr);
		}
	}
}
