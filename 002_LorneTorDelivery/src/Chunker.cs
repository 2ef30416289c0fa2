// Delivery — content-defined chunking (FastCDC).
//
// Cuts where the DATA says to (a rolling hash hits a boundary), so identical
// regions dedupe across versions and across each other no matter where they fall.
//
// Partition-independent: as long as at least Max bytes (or the rest of the stream)
// are passed, a boundary depends only on the bytes themselves, never on where the
// read buffer's edges fall. That is what lets this run over a large stream without
// holding it.

namespace LorneTor.Delivery;

public sealed class Chunker
{
	// Average 1 MiB, min = average/4, max = 4x average.
	public const int DefaultMin = 256 * 1024;
	public const int DefaultAverage = 1024 * 1024;
	public const int DefaultMax = 4 * 1024 * 1024;

	private readonly int _min, _average, _max;
	private readonly ulong _maskStrict, _maskLoose;

	public Chunker(int min = DefaultMin, int average = DefaultAverage, int max = DefaultMax)
	{
		if (min <= 0 || min >= average || average >= max)
			throw new ArgumentException("Need 0 < min < average < max.");
		_min = min; _average = average; _max = max;
		// Rounded log2 of the average sets both masks. With the 1 MiB default, bits = 20, so the
		// strict mask tests the top 22 bits and the loose mask tests the top 18.
		var bits = (int)Math.Round(Math.Log2(average));
		_maskStrict = TopBits(bits + 2);  // harder before the average point
		_maskLoose = TopBits(bits - 2);   // easier after it
	}

	public int Max => _max;

	/// <summary>
	/// Bytes to cut the buffer's leading chunk at: the first data-driven boundary in
	/// [min, max], or <paramref name="data"/>.Length if the buffer ends first. Pass at least
	/// Max bytes (or to EOF) before trusting a non-final cut.
	/// </summary>
	public int Cut(ReadOnlySpan<byte> data)
	{
		int size = data.Length;
		// A buffer no longer than min becomes one whole chunk. No hashing is done.
		if (size <= _min) return size;

		// Both limits are clamped to the buffer, so a short tail stops at its own end.
		int mid = Math.Min(_average, size);
		int end = Math.Min(_max, size);
		ulong h = 0;
		// Hashing starts at min with h = 0, so bytes before min never affect where the cut falls.
		int i = _min;
		for (; i < mid; i++)
		{
			h = (h << 1) + Gear[data[i]];
			if ((h & _maskStrict) == 0) return i + 1;
		}
		for (; i < end; i++)
		{
			h = (h << 1) + Gear[data[i]];
			if ((h & _maskLoose) == 0) return i + 1;
		}
		// No boundary was found, so the cut is forced at max or at the buffer's end.
		return end;
	}

	/// <summary>
	/// Cut a stream front to back, handing each chunk's bytes to the callback. Never
	/// holds more than 2x max.
	/// </summary>
	public void Split(Stream input, Action<ReadOnlyMemory<byte>> onChunk)
	{
		var buf = new byte[_max * 2];
		int count = 0, i = 0;
		bool eof = false;
		while (true)
		{
			// Refill whenever fewer than max unread bytes remain. Cut then always sees max bytes
			// or the true end, which keeps boundaries independent of reads.
			if (!eof && count - i < _max)
			{
				// Move the unread tail to the front before refilling.
				Buffer.BlockCopy(buf, i, buf, 0, count - i);
				count -= i; i = 0;
				int n;
				while (count < buf.Length && (n = input.Read(buf, count, buf.Length - count)) > 0)
					count += n;
				// The read loop stops only when the buffer is full or Read returns 0, so a short
				// fill means end of stream.
				eof = count < buf.Length;
			}
			if (count - i == 0) break;
			int cut = Cut(buf.AsSpan(i, count - i));
			// The memory points into buf and is overwritten on the next refill. Copy it to keep
			// it.
			onChunk(buf.AsMemory(i, cut));
			i += cut;
		}
	}

	// The top `count` bits set: a hash passes when those bits are zero.
	private static ulong TopBits(int count) => count >= 64 ? ulong.MaxValue : ((1UL << count) - 1) << (64 - count);

	private static readonly ulong[] Gear = BuildGear();

	// FastCDC's random 64-bit table, filled by splitmix64 from a fixed seed.
	// h = (h << 1) + Gear[b].
	private static ulong[] BuildGear()
	{
		var table = new ulong[256];
		ulong state = 7640891576956012808;
		for (int i = 0; i < table.Length; i++)
		{
			ulong z = state += 0x9E3779B97F4A7C15;
			z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
			z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
			table[i] = z ^ (z >> 31);
		}
		return table;
	}
}
