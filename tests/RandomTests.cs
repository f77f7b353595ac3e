using System;
using Licensing;
using Xunit;

namespace Licensing.Tests
{
	public class RandomTests
	{
		private static ComponentLicenseProvider Seeded()
		{
			ComponentLicenseProvider generator = new ComponentLicenseProvider();
			generator.SeedRandom(12345);
			return generator;
		}

		[Fact]
		public void EveryDrawTakesTheSameStepFromTheSeed()
		{
			ComponentLicenseProvider words = Seeded();
			ComponentLicenseProvider ints = Seeded();
			ComponentLicenseProvider doubles = Seeded();
			ComponentLicenseProvider below = Seeded();
			ComponentLicenseProvider random = Seeded();
			ComponentLicenseProvider wide = Seeded();
			for (int i = 0; i < 100; i++)
			{
				uint word = words.NextUInt();
				int value = (int)(word & int.MaxValue);
				Assert.Equal(value, ints.NextInt());
				Assert.Equal(value / 2147483648.0, doubles.NextDouble());
				Assert.Equal((int)(value / 2147483648.0 * 1000), below.NextBelow(1000));
				Assert.Equal(value, random.NextRandom());
				Assert.Equal((int)(int.MinValue + (long)(word / 4294967296.0 * uint.MaxValue)), wide.NextClamped(int.MinValue, int.MaxValue));
			}
		}

		[Fact]
		public void RangesHoldAtTheirEnds()
		{
			ComponentLicenseProvider generator = Seeded();
			for (int i = 0; i < 1000; i++)
			{
				int narrow = generator.NextClamped(-5, 5);
				Assert.InRange(narrow, -5, 5);
				Assert.InRange(generator.NextBelow(3), 0, 2);
				double fraction = generator.NextDouble();
				Assert.True(fraction >= 0.0 && fraction < 1.0);
			}

			Assert.Equal(0, generator.NextBelow(0));
			Assert.Equal(9, generator.NextClamped(9, 9));
		}

		[Fact]
		public void ArgumentsOutOfOrderAreRefused()
		{
			ComponentLicenseProvider generator = Seeded();
			Assert.Throws<Exception>(() => generator.NextBelow(-1));
			Assert.Throws<Exception>(() => generator.NextClamped(2, 1));
		}

		[Fact]
		public void BytesComeLowestFirstAndATailDropsTheRest()
		{
			ComponentLicenseProvider generator = Seeded();
			ComponentLicenseProvider words = Seeded();
			byte[] buffer = new byte[10];
			generator.NextBytes(new byte[0]);
			generator.NextBytes(buffer);
			byte[] expected = new byte[12];
			for (int i = 0; i < 3; i++)
				BitConverter.GetBytes(words.NextUInt()).CopyTo(expected, i * 4);

			Array.Resize(ref expected, 10);
			Assert.Equal(expected, buffer);
			Assert.Equal(words.NextUInt(), generator.NextUInt());
		}

		[Fact]
		public void BitsComeHighestFirstAndTrueWhenClear()
		{
			ComponentLicenseProvider generator = Seeded();
			ComponentLicenseProvider words = Seeded();
			for (int n = 0; n < 2; n++)
			{
				uint word = words.NextUInt();
				for (int bit = 31; bit >= 0; bit--)
					Assert.Equal(((word >> bit) & 1) == 0, generator.NextBit());
			}
		}
	}
}
