using System.Threading.Tasks;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class ProcTests
    {
        [Fact]
        public void Run_ReturnsStdoutThenStderr_WhenStderrFillsItsPipeFirst()
        {
            // 200 KB on stderr is more than the pipe holds while stdout is still open.
            var run = Task.Run(() => Proc.Run("sh", "-c \"head -c 200000 /dev/zero >&2; echo out\""));
            Assert.True(run.Wait(20000), "Proc.Run hung");
            Assert.Equal("out\n" + new string('\0', 200000), run.Result);
        }
    }
}
