/*
 * Integration tests run the built console program end to end. Each test writes an NES image, and
 * sometimes a cartridge file, into a fresh temporary folder. It then runs stubs/with-programmer
 * with programmer options followed by the program and its arguments, and checks the printed text
 * and the cartridge file left behind. The constructor finds the repository root and builds the
 * image, Run starts the processes and collects their output, and Dispose deletes the folder. The
 * cartridge file is compared with the image minus its 16-byte header, so it holds PRG then CHR.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleApplication1.Tests
{
    /// <summary>
    /// Each test runs the built program the way a user does, through stubs/with-programmer, against
    /// the programmer's stand-in and a cartridge file in a temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string root;
        readonly string folder;
        readonly string image;
        readonly string cartridge;
        readonly byte[] game;

        public ProgramTests()
        {
            root = AppContext.BaseDirectory;
            // Walks up from the test output directory one parent at a time until it reaches the
            // folder holding ConsoleApplication1.slnx; the stubs and src paths are built from that
            // folder.
            while (!File.Exists(Path.Combine(root, "ConsoleApplication1.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            folder = Directory.CreateTempSubdirectory().FullName;
            image = Path.Combine(folder, "game.nes");
            cartridge = Path.Combine(folder, "cart.bin");
            // A 16-byte header with mapper 0, then PRG and CHR holding every byte value,
            // 0x0D, 0x11, 0x13 and 0xFF among them.
            game = new byte[40976];
            for (int i = 16; i < game.Length; i++)
            {
                game[i] = (byte)(i * 7 + i / 512);
            }
            File.WriteAllBytes(image, game);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs stubs/with-programmer with the given options, and the program with the given
        /// arguments inside it, and returns what the program printed.
        /// </summary>
        string Run(string[] programmer, params string[] arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(root, "stubs", "with-programmer"));
            start.WorkingDirectory = root;
            start.RedirectStandardOutput = true;
            string program = Path.Combine(root, "src", "bin", "Debug", "net10.0", "ConsoleApplication1.dll");
            // Programmer options come first, then "--", then dotnet with the program's built dll,
            // then the test's own arguments.
            foreach (string argument in programmer.Concat(new[] { "--", "dotnet", program }).Concat(arguments))
            {
                start.ArgumentList.Add(argument);
            }
            using (var process = Process.Start(start))
            {
                // Output is read while the process runs, not after it ends, so a full output pipe
                // cannot stall the program before WaitForExit returns.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    // Kills the whole process tree; Assert.Fail then throws, so no partial output
                    // is returned.
                    process.Kill(true);
                    Assert.Fail("The program did not end within 60 s.");
                }
                return output.Result;
            }
        }

        [Fact]
        public void WriteProgramsABlankCartridge()
        {
            string output = Run(new[] { cartridge }, image, "-w");

            Assert.Contains("ID Flash...B6", output);
            Assert.Contains("Erasing...OK!", output);
            Assert.Contains("Writing PRG... CHR... OK!", output);
            Assert.Contains("Verifying...OK!", output);
            Assert.Equal(game.Skip(16), File.ReadAllBytes(cartridge));
        }

        [Fact]
        public void VerifyComparesTheCartridgeWithTheImage()
        {
            File.WriteAllBytes(cartridge, game.Skip(16).ToArray());

            Assert.Contains("Verifying...OK!", Run(new[] { cartridge }, image, "-v"));

            // Index 40000 lies past 16 + 32768, so this flips the lowest bit of one CHR byte in
            // the image only.
            game[40000] ^= 0x01;
            File.WriteAllBytes(image, game);
            Assert.Contains("Verifying...FAIL!", Run(new[] { cartridge }, image, "-v"));
        }

        [Theory]
        [InlineData("B6", 2, "This game is not NES NROM mapper.")]
        [InlineData("01", 0, "ID Fail!")]
        public void WriteStopsBeforeErasing(string chip, byte mapper, string expected)
        {
            // This pattern differs from both the blank 0xFF fill and the image, so any erase or
            // write would show in the file.
            byte[] before = Enumerable.Range(0, 40960).Select(i => (byte)(i / 3)).ToArray();
            File.WriteAllBytes(cartridge, before);
            game[6] = mapper;
            File.WriteAllBytes(image, game);

            Assert.Contains(expected, Run(new[] { "--chip", chip, cartridge }, image, "-w"));
            Assert.Equal(before, File.ReadAllBytes(cartridge));
        }

        [Fact]
        public void ModeIsRequired()
        {
            string output = Run(new[] { cartridge }, image);

            Assert.Contains("No arguments found.", output);
            Assert.Contains("Program aborted.", output);
        }

        [Fact]
        public void NoPortMeansNoProgrammer()
        {
            Assert.Contains("No Programmer found!", Run(new[] { "--none" }, image, "-v"));
        }
    }
}
