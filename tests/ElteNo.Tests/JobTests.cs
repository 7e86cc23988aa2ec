/*
 * Each test starts a fresh server process through Terminal, so board state written in one test
 * never reaches another. Ask sends one semicolon-separated message of hex fields and returns the
 * single reply line. Tests that end normally call Exit, which checks that the server closed the
 * socket and exited with code 0; if an assertion fails first, Dispose kills the server. Values
 * never set read back as 00.
 */
using Xunit;

namespace ElteNo.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, through the running server on the stand-in board, then
    /// the branches the jobs rest on. Port 1234 is fixed, so all tests live in this one class and
    /// run one at a time.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Terminal's constructor has already echoed every handshake element, so the next line must
        /// be the greeting 0F;00.
        /// </summary>
        private static Terminal Connect()
        {
            var terminal = new Terminal();
            Assert.Equal("0F;00", terminal.Read());
            return terminal;
        }

        [Fact]
        public void HandshakeOpensTheBoardAndTogglesBothLeds()
        {
            using var terminal = Connect();
            Assert.Equal("28;True;True", terminal.Ask("28"));
            terminal.Exit();
        }

        [Fact]
        public void WrongHandshakeEchoShowsTheErrorAndClosesWithoutInit()
        {
            // The first handshake element is echoed with a question mark appended; the server must
            // then close the socket and still exit with code 0, printing its error message but no
            // exception text.
            using var terminal = new Terminal(echoFirstElementWrongly: true);
            string output = terminal.AssertEnds();
            Assert.Contains("Socket protocol transaction error at server! Please try again.", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void PingGetsPong()
        {
            using var terminal = Connect();
            Assert.Equal("Pong", terminal.Ask("13"));
            terminal.Exit();
        }

        [Fact]
        public void VersionsOfServerAndDll()
        {
            using var terminal = Connect();
            Assert.Equal("16;1.1.20240708.1", terminal.Ask("16"));
            Assert.Matches("^15;.+$", terminal.Ask("15"));
            terminal.Exit();
        }

        [Fact]
        public void SetLedsThenReadThemRedFirst()
        {
            using var terminal = Connect();
            Assert.Equal("29;00", terminal.Ask("29;01;02"));
            Assert.Equal("28;False;True", terminal.Ask("28"));
            terminal.Exit();
        }

        [Fact]
        public void GpioConfigurationIsSetAndRead()
        {
            using var terminal = Connect();
            // Pairs 1F=0C and 21=03 are set; reading 1F, 20 and 21 gives 0C, 00 and 03 after the
            // 00 status, with 20 never set.
            Assert.Equal("18;00", terminal.Ask("18;05;18;1F;0C;21;03"));
            Assert.Equal("17;00;0C;00;03", terminal.Ask("17;04;17;1F;20;21"));
            terminal.Exit();
        }

        [Fact]
        public void UnknownGpioParameterIsSkipped()
        {
            using var terminal = Connect();
            // The unknown key 99 and its value 0C are dropped, yet the later pair 21=03 still
            // applies, so 1F reads 00 and 21 reads 03.
            Assert.Equal("18;00", terminal.Ask("18;05;18;99;0C;21;03"));
            Assert.Equal("17;00;00;00;03", terminal.Ask("17;04;17;1F;20;21"));
            terminal.Exit();
        }

        [Fact]
        public void GpioPinsAreWrittenAndReadPerBank()
        {
            using var terminal = Connect();
            Assert.Equal("1A;00", terminal.Ask("1A;07;00;01;02;03;01;00;01"));
            Assert.Equal("19;00;00;00;01;00;01;00;00;00", terminal.Ask("19;05;00;01;00;08"));
            Assert.Equal("19;00;00;00;00;00;00;00;00;00", terminal.Ask("19;05;00;02;00;08"));
            terminal.Exit();
        }

        [Fact]
        public void I2cConfigurationAndFrequencyAreSetAndRead()
        {
            using var terminal = Connect();
            // Sets 22=01, 26=90 and 27=01; reading 22, 23, 26 and 27 then gives 01, 00, 90 and 01
            // after the 00 status.
            Assert.Equal("1C;00", terminal.Ask("1C;07;1C;22;01;26;90;27;01"));
            Assert.Equal("1B;00;01;00;90;01", terminal.Ask("1B;05;1B;22;23;26;27"));
            // An unknown key yields only the command echo and a separator, with no status field.
            Assert.Equal("1B;", terminal.Ask("1B;02;1B;99"));
            terminal.Exit();
        }

        [Fact]
        public void I2cBitFieldWriteKeepsTheBitsOutsideTheField()
        {
            using var terminal = Connect();
            // 0x31 fills register 0x10 of device 0x50; writing 0xA into the 4-bit field at offset
            // 4 then gives 0xA1, keeping the low nibble 1, and reading that field returns 0A.
            Assert.Equal("1E;00", terminal.Ask("1E;07;00;50;10;00;08;01;31"));
            Assert.Equal("1E;00", terminal.Ask("1E;07;00;50;10;04;04;01;0A"));
            Assert.Equal("1D;00;A1", terminal.Ask("1D;06;00;50;10;00;08;01"));
            Assert.Equal("1D;00;0A", terminal.Ask("1D;06;00;50;10;04;04;01"));
            terminal.Exit();
        }

        [Fact]
        public void I2cFieldAcrossTwoAndFiveRegisters()
        {
            using var terminal = Connect();
            // 0x1234 is sent low byte first across registers 0x20 and 0x21; the 8 bits from offset
            // 4 are 0x1234 >> 4, masked to 0x23.
            Assert.Equal("1E;00", terminal.Ask("1E;08;00;50;20;00;10;01;34;12"));
            Assert.Equal("1D;00;23", terminal.Ask("1D;06;00;50;20;04;08;01"));
            Assert.Equal("1E;00", terminal.Ask("1E;0A;00;50;30;00;20;01;11;22;33;44"));
            Assert.Equal("1E;00", terminal.Ask("1E;07;00;50;34;00;08;01;55"));
            // Registers 0x30 to 0x34 now hold 0x5544332211, so the 32 bits from offset 4 are
            // 0x54433221, returned low byte first. Writing them back touches only the low nibble
            // of register 0x34, so it stays 0x55.
            Assert.Equal("1D;00;21;32;43;54", terminal.Ask("1D;06;00;50;30;04;20;01"));
            Assert.Equal("1E;00", terminal.Ask("1E;0A;00;50;30;04;20;01;21;32;43;54"));
            Assert.Equal("1D;00;55", terminal.Ask("1D;06;00;50;34;00;08;01"));
            terminal.Exit();
        }

        [Fact]
        public void I2cNackStatusIsPassedBack()
        {
            using var terminal = Connect();
            // Device address 0x90 is past 0x7F, so the board returns status 1, and the server
            // passes that status back in place of data.
            Assert.Equal("1D;01", terminal.Ask("1D;06;00;90;10;00;08;01"));
            terminal.Exit();
        }

        [Fact]
        public void AnythingElseIsEchoed()
        {
            using var terminal = Connect();
            Assert.Equal("hello", terminal.Ask("hello"));
            terminal.Exit();
        }
    }
}
