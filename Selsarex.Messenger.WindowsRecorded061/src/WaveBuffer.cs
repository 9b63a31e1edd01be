/*
 * Owns one unmanaged data block and its wave header, allocated together in the constructor. The
 * header's flag bits show when the buffer is back from the queue. Recorded bytes are copied out
 * and new bytes are written in. On teardown both blocks are zeroed and freed.
 */
using System;
using System.Runtime.InteropServices;

namespace Selsarex.Messenger.WindowsRecorded061;

sealed class WaveBuffer
{
	/// <summary>
	/// Masks tested against the header's Flags field.
	/// </summary>
	private const uint HeaderDoneFlag = 0x01;
	private const uint HeaderInQueueFlag = 0x10;

	internal nint Header; internal nint Data; internal readonly int Capacity;
	internal bool PrepareAttempted;
	internal bool Pending;
	internal long QueueSequence;
	internal unsafe WaveBuffer(int capacity, int index)
	{
		Capacity = capacity; Data = Marshal.AllocHGlobal(capacity);
		try
		{
			Header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
			new Span<byte>((void*)Data, capacity).Clear();
			Marshal.StructureToPtr(new WaveHeader { Data = Data, Length = (uint)capacity, User = (UIntPtr)index }, Header, false);
		}
		catch
		{
			// If the header allocation threw, Header is still 0, so only Data is freed.
			if (Header != 0) Marshal.FreeHGlobal(Header);
			Marshal.FreeHGlobal(Data);
			Header = Data = 0;
			throw;
		}
	}
	internal WaveHeader Read() => Marshal.PtrToStructure<WaveHeader>(Header);
	internal bool Returned => (Read().Flags & HeaderInQueueFlag) == 0;
	/// <summary>
	/// Needs the done bit set and the in-queue bit clear, so flags 0x11 give false.
	/// </summary>
	internal bool Done => (Read().Flags & HeaderDoneFlag) != 0 && Returned;
	internal byte[] CopyRecorded()
	{
		var h = Read();
		// For example, a Recorded value of 4801 fails the even check even when it is within
		// Capacity.
		if (!Done || h.Recorded > Capacity || h.Recorded % 2 != 0) throw new VoiceFailure("WAVE_BUFFER_BOUND", false);
		var output = new byte[(int)h.Recorded];
		Marshal.Copy(Data, output, 0, output.Length);
		return output;
	}
	internal unsafe void Fill(ReadOnlySpan<byte> data)
	{
		if (data.Length > Capacity || data.Length % 2 != 0) throw new VoiceFailure("WAVE_BUFFER_BOUND", false);
		// Bytes past data.Length keep their old contents, and the Length set below bounds what
		// counts.
		data.CopyTo(new Span<byte>((void*)Data, Capacity));
		// The data pointer is owned by the driver while the header is prepared,
		// so only mutate non-pointer header fields before every later submission.
		var h = Read(); h.Length = (uint)data.Length; h.Recorded = 0;
		Marshal.StructureToPtr(h, Header, false);
	}
	internal unsafe void FreeAfterClose()
	{
		// Pointers are zeroed after freeing, so a second call returns here.
		if (Header == 0) return;
		System.Security.Cryptography.CryptographicOperations.ZeroMemory(new Span<byte>((void*)Data, Capacity));
		Marshal.FreeHGlobal(Header); Marshal.FreeHGlobal(Data); Header = Data = 0;
	}
}
