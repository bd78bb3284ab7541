/*
 * Tests three helpers on their own: removal and seeded shuffling in OrderlessList, repeatable
 * sequences in SmallRandom, and HMACStream read and written through BinaryWriter and BinaryReader.
 * The HMACStream cases share two helpers: Sign writes an int and a bool through a write-mode
 * HMACStream into memory, and ReadBack reads them back through a read-mode one and checks their
 * values.
 */
using System.IO;
using System.Linq;
using DallaLio.Utility;
using Xunit;

namespace Procyon.Tests.DallaLio
{
    /// <summary>
    /// OrderlessList, SmallRandom and HMACStream.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void OrderlessListRemovesBySwappingInTheLastItem()
        {
            var list = new OrderlessList<int>(2);
            for (int i = 0; i < 5; i++)
                list.Add(i);
            // Trace: adding 0 to 4 gives [0,1,2,3,4]; removing 1 moves the last item into its
            // slot, giving [0,4,2,3], so Length is 4 and index 1 holds 4.
            list.Remove(1);
            Assert.Equal(4, list.Length);
            Assert.Equal(4, list[1]);
            // Removing index 0 returns its item 0 and pulls the last item, 3, into the gap,
            // leaving [3,4,2]; PullOne then takes the last item, 2, which leaves two items.
            Assert.Equal(0, list.RemoveAndPullLast(0));
            Assert.Equal(3, list[0]);
            Assert.Equal(2, list.PullOne());
            Assert.Equal(2, list.Length);
        }

        [Fact]
        public void OrderlessListShuffleIsAPermutationDrawnFromTheGenerator()
        {
            int[] Shuffled(int seed)
            {
                var list = new OrderlessList<int>(20);
                for (int i = 0; i < 20; i++)
                    list.Add(i);
                var rand = new SmallRandom(seed);
                list.Shuffle(ref rand);
                return Enumerable.Range(0, list.Length).Select(i => list[i]).ToArray();
            }

            int[] first = Shuffled(7);
            // Sorted, the result must give back 0 to 19, so the shuffle only reorders the items;
            // the next check rules out an unchanged order, and the last shows that the order
            // depends only on the seed.
            Assert.Equal(Enumerable.Range(0, 20), first.OrderBy(x => x));
            Assert.NotEqual(Enumerable.Range(0, 20), first);
            Assert.Equal(first, Shuffled(7));
        }

        [Fact]
        public void SmallRandomIsDeterministicPerSeed()
        {
            SmallRandom a = new SmallRandom(1234), b = new SmallRandom(1234), c = new SmallRandom(1235);
            bool differs = false;
            for (int i = 0; i < 100; i++)
            {
                int x = a.NextInt(-3, 3);
                Assert.Equal(x, b.NextInt(-3, 3));
                Assert.InRange(x, -3, 3);
                differs |= a.NextFloat() != c.NextFloat();
                // Keeps b in step with a, which also draws a float on each pass; without this
                // draw, b's next NextInt would come from a different point in its sequence.
                b.NextFloat();
            }
            Assert.True(differs);

            // A copy runs on from the state it was taken at.
            SmallRandom copy = a;
            Assert.Equal(a.NextInt(), copy.NextInt());
            Assert.Equal(new SmallRandom(5, 6).NextByte(), new SmallRandom(5, 6).NextByte());
        }

        static byte[] Sign(byte[] key)
        {
            var file = new MemoryStream();
            using (var writer = new BinaryWriter(new HMACStream(file, key, FileAccess.Write)))
            {
                writer.Write(5);
                writer.Write(true);
            }
            // Taken after the using block, so anything the writer and HMACStream write while being
            // disposed is in the array; ToArray still works on a closed MemoryStream.
            return file.ToArray();
        }

        static void ReadBack(byte[] data, byte[] key)
        {
            using (var reader = new BinaryReader(new HMACStream(new MemoryStream(data), key, FileAccess.Read)))
            {
                Assert.Equal(5, reader.ReadInt32());
                Assert.True(reader.ReadBoolean());
            }
        }

        [Fact]
        public void HMACStreamRoundTripsAndRejectsChanges()
        {
            byte[] key = { 1, 2, 3, 4 };
            byte[] data = Sign(key);
            ReadBack(data, key);

            // Flipping one bit must make the read throw; flipping it back restores the signed
            // bytes for the next two cases, which change only the key's last byte and drop the
            // data's last byte.
            data[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => ReadBack(data, key));
            data[0] ^= 1;
            Assert.Throws<InvalidDataException>(() => ReadBack(data, new byte[] { 1, 2, 3, 5 }));
            Assert.Throws<InvalidDataException>(() => ReadBack(data.Take(data.Length - 1).ToArray(), key));
        }
    }
}
