/*
 * Runs one round of the packer from the command line. It makes three key pairs and packs the
 * argument text with the first private key, naming the second public key as an extra recipient. It
 * prints what the second key holder unpacks and whether the signature checked out. Then it prints
 * whether a third key, which is neither packer nor recipient, gets an error.
 */
namespace InstUniPacker.Example
{
    using System;

    /// <summary>
    ///     Пример: упаковка текста для доп. ключа, распаковка его держателем и отказ чужому ключу
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // With no text given, the program prints usage to stderr and returns exit code 1
            // before any keys are generated.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"text to pack\"");
                return 1;
            }

            var first = Program.KeysPair();
            var second = Program.KeysPair();
            var third = Program.KeysPair();

            // The arguments are joined with single spaces into one text, so a multi-word phrase
            // passed unquoted still arrives whole.
            var package = new RsaUniPacker(first[0], new[] { second[1] }).EncryptData(string.Join(" ", args));

            var result = new RsaUniPacker(second[0]).DecryptData(package);
            Console.WriteLine(result.DecriptionResult);
            Console.WriteLine("IsSigned: " + result.IsSigned);

            // The third pair was not named when packing, so its DecryptData is expected to report
            // IsErrorDecryption as True.
            Console.WriteLine("IsErrorDecryption: " + new RsaUniPacker(third[0]).DecryptData(package).IsErrorDecryption);
            return 0;
        }

        /// <summary>
        ///     Пара ключей: закрытый XML и открытый XML
        /// </summary>
        private static string[] KeysPair()
        {
            // GenKeysPair is called on a packer built with null. Its output is split at the blank
            // line, two Environment.NewLine in a row, giving [0] private XML and [1] public XML,
            // the order the tests assert.
            return new RsaUniPacker(null).GenKeysPair()
                .Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.None);
        }
    }
}
