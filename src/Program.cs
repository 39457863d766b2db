/*
 * Finds the serial port whose device answers a one-byte query with text containing "RetroBlaster"
 * and keeps that port open in the static field. It then reads a ROM file named by args[0] and acts
 * on the mode in args[1]. With "-v" it reads the device's contents back and compares them with the
 * file. With "-w" it checks a flash ID byte, erases, writes and then verifies the same way. Every
 * exchange is a one-byte command, sometimes followed by decimal numbers sent as text ending in
 * 'n', and readback always comes in 512-byte blocks: 32768 PRG bytes and 8192 CHR bytes compared
 * with the file past its 16-byte header.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.IO;


namespace ConsoleApplication1
{
    class Program
    {
        /// <summary>
        /// Shared by probing and by both modes. After the probe loop it holds the last port tried,
        /// and that port is open only when the probe matched.
        /// </summary>
        static SerialPort myport;

        static void Main(string[] args)
        {
            // haltProgram skips each later stage once a step fails. programmerMissing gates all
            // command-line handling.
            bool haltProgram = false;
            bool programmerMissing = false;

            // Each array holds one command byte and is always sent with Write(buffer, 0, 1).
            byte[] getid = { 0x00 };
            byte[] startRead = { 0x05 };
            byte[] getFlashId = { 0x64 };
            byte[] eraseFlash = { 0x45 };
            byte[] writeFlash = { 0x46 };
            byte[] readPrgBlock = { 0x66 };
            byte[] readChrBlock = { 0x67 };

            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("RetroBlaster");
            Console.WriteLine("TalreLia Computing (C) 2023");
            Console.WriteLine("");

            // Each port is opened and sent getid, and after 300 ms the text already buffered is
            // searched for "RetroBlaster". The 200 ms timeouts keep a silent port from stalling
            // the scan. On a match, the timeouts rise to 2000 ms and the loop breaks with the port
            // still open.
            string[] ports = SerialPort.GetPortNames();
            bool Programmerfound = false;
            for (int i = 0; i < ports.Length; i++)
            {
                try
                {
                    myport = new SerialPort(ports[i]);
                    myport.Open();
                    myport.ReadTimeout = 200;
                    myport.WriteTimeout = 200;

                    // Any failure here, such as a busy port or a write timeout, lands in the
                    // catch, which tries to close the port and moves on to the next name.
                    myport.Write(getid, 0, 1);
                    Thread.Sleep(300);
                    if (myport.ReadExisting().Contains("RetroBlaster"))
                    {
                        myport.WriteTimeout = 2000;
                        myport.ReadTimeout = 2000;
                        Programmerfound = true;
                        break;
                    }
                    myport.Close();
                }
                catch (Exception)
                {
                    try
                    {
                        myport.Close();
                        Programmerfound = false;
                    }
                    catch (Exception)
                    { }

                }

            }


            if (!Programmerfound)
            {
                Console.WriteLine("No Programmer found!");
                haltProgram = true;
                programmerMissing = true;
            }


            if (Programmerfound)
            {
                // Lets each of the large writes in -w mode take up to 30 s. Discarding both
                // buffers drops leftover probe reply bytes so later reads see only fresh
                // responses.
                myport.WriteTimeout = 30000;
                myport.DiscardInBuffer();
                myport.DiscardOutBuffer();
            }

            if (!programmerMissing)
            {
                // args[0] is the ROM file path and args[1] the mode, so fewer than two arguments
                // ends the run.
                if (args.Length < 2)
                {
                    Console.WriteLine("No arguments found.");
                    Console.WriteLine("Program aborted.");
                    myport.Close();
                    return;
                }

                else if (args[1] == "-v")
                {
                    //Starting and reading stuff
                    byte[] gameToVerify = File.ReadAllBytes(args[0]);
                    // Sized to the file length minus its 16-byte header. The copies below place
                    // 32768 PRG bytes at 0 and 8192 CHR bytes at 32768, so a 40976-byte file gives
                    // exactly 40960 bytes. A shorter file makes the CHR copy throw, and a longer
                    // one leaves trailing zeros in this buffer that the file's extra bytes must
                    // match.
                    byte[] romReadBackNoHeader = new byte[(gameToVerify.Length - 16)];
                    myport.Write(startRead, 0, 1);
                    Console.Write("Verifying...");
                    byte[] readBackPrg = new byte[32768];
                    byte[] readBackChr = new byte[8192];

                    myport.Write(startRead, 0, 1);
                    Thread.Sleep(300);
                    // Each request is readPrgBlock followed by the offset as decimal text, for
                    // example "1024n" for the third block. 64 requests of 512 bytes fill 32768.
                    for (int i = 0; i < 32768; i = i + 512)
                    {
                        myport.Write(readPrgBlock, 0, 1);
                        myport.Write(i + "n");
                        // The wait ends after ReadTimeout. Read then takes what has arrived, or throws a
                        // TimeoutException when nothing has.
                        int waitStart = Environment.TickCount;
                        do
                        {
                            Thread.Sleep(1);
                        } while (myport.BytesToRead < 512 && Environment.TickCount - waitStart < myport.ReadTimeout);
                        // Read copies at most 512 bytes into the block at offset i, however many
                        // have arrived.
                        myport.Read(readBackPrg, i, 512);
                    }
                    myport.Write(startRead, 0, 1);
                    Thread.Sleep(300);
                    int chrBank = 0;
                    // The outer loop runs only once because the step equals the limit, so bankStart is
                    // always 0 and chrBank is 0 for every CHR request.
                    for (int bankStart = 0; bankStart < 8192; bankStart = bankStart + 8192)
                    {
                        // Each CHR request sends the offset and then the bank number, both as
                        // 'n'-terminated decimal text. 16 blocks of 512 fill the 8192-byte buffer
                        // at offset + bankStart.
                        for (int offset = 0; offset < 8192; offset = offset + 512)
                        {
                            myport.Write(readChrBlock, 0, 1);
                            myport.Write(offset + "n");
                            myport.Write(chrBank + "n");
                            int waitStart = Environment.TickCount;
                            do
                            {
                                Thread.Sleep(1);
                            } while (myport.BytesToRead < 512 && Environment.TickCount - waitStart < myport.ReadTimeout);
                            myport.Read(readBackChr, offset + bankStart, 512);

                        }
                        chrBank++;
                    }
                    // Builds the image in the same order as the file after its header, with PRG
                    // first and CHR directly after.
                    Array.ConstrainedCopy(readBackPrg, 0, romReadBackNoHeader, 0, readBackPrg.Length);
                    Array.ConstrainedCopy(readBackChr, 0, romReadBackNoHeader, 32768, readBackChr.Length);
                    byte[] gameToVerifyNoHeader = new byte[(gameToVerify.Length - 16)];

                    // Drops the 16-byte header so both arrays start at the first PRG byte.
                    Array.ConstrainedCopy(gameToVerify, 16, gameToVerifyNoHeader, 0, gameToVerifyNoHeader.Length);
                    // SequenceEqual requires equal lengths and every byte equal, so any difference
                    // prints FAIL.
                    if (romReadBackNoHeader.SequenceEqual(gameToVerifyNoHeader))
                    {
                        Console.WriteLine("OK!");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        myport.Close();
                        return;
                    }
                    else
                    {
                        Console.WriteLine("FAIL!");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        Console.WriteLine("");
                        myport.Close();
                        return;
                    }
                }


                if (args[1] == "-w")
                {

                    //Reading Game 
                    byte[] gameToWrite = File.ReadAllBytes(args[0]);
                    // 0x8000 is 32768 and 0x2000 is 8192, the same sizes that the verify stage
                    // reads back.
                    byte[] prg = new byte[0x8000];
                    byte[] chr = new byte[0x2000];
                    byte[] readBackPrg = new byte[0x8000];
                    byte[] readBackChr = new byte[0x2000];

                    // PRG starts after the 16-byte header and CHR at 32784, which is 16 + 32768.
                    // The file must therefore hold at least 40976 bytes.
                    Array.ConstrainedCopy(gameToWrite, 16, prg, 0, 32768);
                    Array.ConstrainedCopy(gameToWrite, 32784, chr, 0, 8192);


                    myport.Write(getFlashId, 0, 1);
                    Thread.Sleep(300);
                    // After 300 ms a single byte is taken. ReadByte waits up to the 2000 ms
                    // ReadTimeout and throws TimeoutException if nothing comes, and nothing here
                    // catches it.
                    var id = myport.ReadByte();
                    Console.Write("ID Flash...");
                    // ToString("X") gives uppercase hex without padding, so the string compares
                    // directly with the listed IDs. Any other value prints it and halts.
                    string idHex = id.ToString("X");
                    if (idHex != "B6" && idHex != "B5" && idHex != "B7" && idHex != "D7" && idHex != "20" && idHex != "A4")
                    {
                        Console.WriteLine("ID Fail!");
                        Console.WriteLine(idHex);
                        haltProgram = true;
                    }
                    else
                    {
                        Console.WriteLine(idHex);
                    }


                    if (!haltProgram)
                    {
                        // The whole header byte at index 6 is compared, so only 0 and 1 pass, and
                        // they differ only in the lowest bit.
                        byte mapper = gameToWrite[6];
                        if (mapper == 0 || mapper == 1)
                        {
                            Console.Write("Erasing...");
                            myport.Write(startRead, 0, 1);
                            myport.Write(eraseFlash, 0, 1);
                            // Success means the device answered with the value 1, not the
                            // character '1'. The read waits up to ReadTimeout.
                            if (myport.ReadChar() == 1)
                            {
                                Console.WriteLine("OK!");
                            }
                            else
                            {
                                Console.WriteLine("FAIL!");
                                haltProgram = true;
                            }
                        }
                        else
                        {
                            Console.WriteLine("");
                            Console.WriteLine("This game is not NES NROM mapper.");
                            haltProgram = true;
                        }



                        if (!haltProgram)
                        {
                            try
                            {
                                //Writing 
                                Console.Write("Writing ");
                                // After writeFlash the PRG and CHR bytes are sent straight from
                                // the file buffer, with no length or address. A write timeout
                                // closes the port and sets haltProgram, which also skips
                                // verification.
                                myport.DiscardOutBuffer();
                                myport.Write(writeFlash, 0, 1);
                                Console.Write("PRG... ");
                                myport.Write(gameToWrite, 16, 32768);
                                Console.Write("CHR... ");
                                myport.Write(gameToWrite, 32784, 8192);
                                Console.WriteLine("OK!");
                            }
                            catch(TimeoutException)
                            {
                                haltProgram = true;
                                Console.WriteLine("FAIL!");
                                myport.Close();
                                
                            }
                        }
                        //verifying
                        if (!haltProgram)
                        {
                            Console.Write("Verifying...");

                            myport.Write(startRead, 0, 1);
                            Thread.Sleep(300);
                            // Same PRG readback as the -v path, into readBackPrg.
                            for (int i = 0; i < 32768; i = i + 512)
                            {
                                myport.Write(readPrgBlock, 0, 1);
                                myport.Write(i + "n");
                                int waitStart = Environment.TickCount;
                                do
                                {
                                    Thread.Sleep(1);
                                } while (myport.BytesToRead < 512 && Environment.TickCount - waitStart < myport.ReadTimeout);
                                myport.Read(readBackPrg, i, 512);

                            }

                            bool prgOk;
                            bool chrOk;
                            // Compares with prg, the copy taken from the file at offset 16, rather
                            // than with the file itself.
                            if (readBackPrg.SequenceEqual(prg))
                            {
                                prgOk = true;
                            }
                            else
                            {
                                haltProgram = true;
                                prgOk = false;
                            }

                            // Same single-bank CHR readback as the -v path. chrBank stays 0
                            // because the outer loop runs once.
                            myport.Write(startRead, 0, 1);
                            Thread.Sleep(300);
                            int chrBank = 0;
                            for (int bankStart = 0; bankStart < 8192; bankStart = bankStart + 8192)
                            {
                                for (int offset = 0; offset < 8192; offset = offset + 512)
                                {
                                    myport.Write(readChrBlock, 0, 1);
                                    myport.Write(offset + "n");
                                    myport.Write(chrBank + "n");
                                    int waitStart = Environment.TickCount;
                                    do
                                    {
                                        Thread.Sleep(1);
                                    } while (myport.BytesToRead < 512 && Environment.TickCount - waitStart < myport.ReadTimeout);
                                    myport.Read(readBackChr, offset + bankStart, 512);

                                }
                                chrBank++;
                            }

                            if (readBackChr.SequenceEqual(chr))
                            {
                                chrOk = true;
                            }
                            else
                            {
                                haltProgram = true;
                                chrOk = false;
                            }


                            // haltProgram can only be true here from a readback mismatch, because
                            // earlier failures skip this block. prgOk and chrOk pick which message
                            // is printed.
                            if (haltProgram)
                            {
                                // Only CHR differed. The next branch covers a PRG-only mismatch,
                                // and the final else covers both.
                                if (!chrOk && prgOk)
                                {
                                    Console.WriteLine("CHR FAILED!");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    myport.Close();
                                    return;
                                }
                                else if (!prgOk && chrOk)
                                {
                                    Console.WriteLine("PRG FAILED!");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    myport.Close();
                                    return;
                                }
                                else
                                {
                                    Console.WriteLine("PRG AND CHR FAILED!");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    Console.WriteLine("");
                                    myport.Close();
                                    return;
                                }
                            }
                            else
                            {
                                Console.WriteLine("OK!");
                                Console.WriteLine("");
                                Console.WriteLine("");
                                Console.WriteLine("");
                                Console.WriteLine("");
                                Console.WriteLine("");
                                myport.Close();
                                return;
                            }

                        }
                    }
                }
            }
        }
    }
}
