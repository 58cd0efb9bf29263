/*
 * These xUnit facts drive RsaUniPacker from the caller's side. They cover key generation, packing
 * for the master key and for extra recipients, and a reply back to the sender. They also cover raw
 * bytes through DecryptData2, refusal of foreign or junk input, signature checks, the static
 * SequentalErrors counter and the result's ToString. Every key pair comes from GenKeysPair, split
 * at the blank line, with [0] private and [1] public. A fresh RSACryptoServiceProvider of
 * KEY_SIZE_INT bits is used to load key XML where a test needs a provider.
 */
namespace InstUniPacker.Tests
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using Xunit;

    /// <summary>
    ///     Работы RsaUniPacker так, как его зовет вызывающий (один класс: SequentalErrors общий)
    /// </summary>
    public class RsaUniPackerTests
    {
        // Заголовок посылки без доп. ключей: открытый ключ, защитная строка, IV, ключ AES, их количество
        private const int HEADER_SIZE_INT = 512 + (3 * 256) + 4;

        [Fact]
        public void GenKeysPairGivesPrivateThenPublicXml()
        {
            // Loading keys[0] into a fresh provider must leave PublicOnly false, which proves
            // index 0 is the private part. Its public export must then equal keys[1] character for
            // character.
            var keys = RsaUniPackerTests.KeysPair();
            var rsa = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);

            rsa.FromXmlString(keys[0]);
            Assert.False(rsa.PublicOnly);
            Assert.Equal(RsaUniPacker.KEY_SIZE_INT, rsa.KeySize);
            Assert.Equal(keys[1], rsa.ToXmlString(false));
        }

        [Fact]
        public void MasterKeyHolderUnpacksText()
        {
            var master = RsaUniPackerTests.KeysPair()[0];
            // The text mixes Cyrillic, CJK and an emoji outside the BMP, which is a UTF-16
            // surrogate pair, so multi-unit characters must survive the round trip.
            var text = "Привет, мир! 你好 \U0001F600";

            var result = new RsaUniPacker(master).DecryptData(new RsaUniPacker(master).EncryptData(text));

            Assert.Equal(text, result.DecriptionResult);
            Assert.True(result.IsSigned);
            Assert.False(result.IsErrorDecryption);
        }

        [Fact]
        public void AdditionalRecipientUnpacksText()
        {
            var first = RsaUniPackerTests.KeysPair();
            var second = RsaUniPackerTests.KeysPair();
            var third = RsaUniPackerTests.KeysPair();
            // The master key here is a fourth pair that is used only for packing. The middle one
            // of three recipients unpacks with its private key alone, so a recipient in any
            // position can read the package.
            var package = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0], new[] { first[1], second[1], third[1] })
                .EncryptData("text");

            var result = new RsaUniPacker(second[0]).DecryptData(package);

            Assert.Equal("text", result.DecriptionResult);
            Assert.True(result.IsSigned);
        }

        [Fact]
        public void ReceiverRepliesToSender()
        {
            var receiver = RsaUniPackerTests.KeysPair();
            var sender = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0], new[] { receiver[1] });
            var receiverPacker = new RsaUniPacker(receiver[0]);

            // The question is unpacked before the reply is packed. The sender, which holds only
            // its own private key, must then read the answer and see IsSigned true.
            receiverPacker.DecryptData(sender.EncryptData("question"));
            var result = sender.DecryptData(receiverPacker.EncryptData("answer"));

            Assert.Equal("answer", result.DecriptionResult);
            Assert.True(result.IsSigned);
        }

        [Fact]
        public void BytesComeBackFromDecryptData2()
        {
            var packer = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0]);
            // 100002 is even, so the result must be 50001 chars of two bytes each. BlockCopy
            // copies the chars' raw memory back into bytes for comparison. Seed 5 makes the data
            // the same on every run.
            var bytes = new byte[100002];
            new Random(5).NextBytes(bytes);

            var result = packer.DecryptData2(packer.EncryptData(bytes)).DecriptionResult;

            Assert.Equal(bytes.Length / 2, result.Length);
            var back = new byte[bytes.Length];
            Buffer.BlockCopy(result.ToCharArray(), 0, back, 0, back.Length);
            Assert.Equal(bytes, back);
        }

        [Fact]
        public void PackageNotForUsIsRefused()
        {
            var package = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0], new[] { RsaUniPackerTests.KeysPair()[1] })
                .EncryptData("text");
            var stranger = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0]);

            // There are three inputs: a package addressed to someone else, 100 zero bytes, and
            // 3000 ASCII 'x' bytes. Each must set IsErrorDecryption and carry an exception.
            foreach (var input in new[] { package, new byte[100], Encoding.ASCII.GetBytes(new string('x', 3000)) })
            {
                var result = stranger.DecryptData(input);
                Assert.True(result.IsErrorDecryption);
                Assert.NotNull(result.DecytionException);
            }
        }

        [Fact]
        public void SignatureIsChecked()
        {
            var sender = RsaUniPackerTests.KeysPair();
            var packer = new RsaUniPacker(sender[0]);

            // The header size is 512 + 3*256 + 4 = 1284, so the byte at 1294 is flipped. The text
            // must still unpack, but IsSigned must turn false.
            var package = packer.EncryptData("text");
            package[RsaUniPackerTests.HEADER_SIZE_INT + 10] ^= 0xFF;
            var changed = packer.DecryptData(package);
            Assert.False(changed.IsSigned);
            Assert.Equal("text", changed.DecriptionResult);

            // This package is packed from the public XML only. The private holder still recovers
            // the text, but IsSigned stays false.
            var unsigned = packer.DecryptData(new RsaUniPacker(sender[1]).EncryptData("text"));
            Assert.False(unsigned.IsSigned);
            Assert.Equal("text", unsigned.DecriptionResult);

            var data = Encoding.UTF8.GetBytes("data");
            var signature = packer.SignData(data);
            // The signature verifies only against the signer's own public key. A different pair's
            // public key must fail it.
            Assert.True(RsaUniPacker.VerifyData(RsaUniPackerTests.Provider(sender[1]), data, signature));
            Assert.False(RsaUniPacker.VerifyData(RsaUniPackerTests.Provider(RsaUniPackerTests.KeysPair()[1]), data, signature));
        }

        [Fact]
        public void SequentalErrorsCountsFailuresInARow()
        {
            var packer = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0]);
            var package = packer.EncryptData("text");

            // A valid decrypt runs first so that the static counter starts at 0 whatever earlier
            // tests left in it. Each failure then adds one, and a success resets it.
            packer.DecryptData(package);
            packer.DecryptData(new byte[100]);
            Assert.Equal(1, RsaUniPacker.SequentalErrors);
            packer.DecryptData(new byte[100]);
            Assert.Equal(2, RsaUniPacker.SequentalErrors);
            packer.DecryptData(package);
            Assert.Equal(0, RsaUniPacker.SequentalErrors);
        }

        [Fact]
        public void ResultToStringGivesTextOrTypeName()
        {
            var packer = new RsaUniPacker(RsaUniPackerTests.KeysPair()[0]);

            Assert.Equal("text", packer.DecryptData(packer.EncryptData("text")).ToString());
            // An empty input fails to decrypt, so ToString falls back to the result type's name
            // instead of text.
            Assert.Equal(typeof(RsaUniPackerResult).ToString(), packer.DecryptData(new byte[0]).ToString());
        }

        /// <summary>
        ///     Пара ключей: закрытый XML и открытый XML
        /// </summary>
        private static string[] KeysPair()
        {
            return new RsaUniPacker(null).GenKeysPair()
                .Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.None);
        }

        private static RSACryptoServiceProvider Provider(string xmlKey)
        {
            var rsa = RsaUniPacker.GenRSAProvider(RsaUniPacker.KEY_SIZE_INT);
            rsa.FromXmlString(xmlKey);
            return rsa;
        }
    }
}
