/*
 * Wraps a shell channel so that a terminal can poll it, read decoded text and send encoded text or
 * raw bytes. SetChannel and SetOptions must both be called before Receive or Send, because both of
 * those read the options' encoding without a null check. Receive keeps any incomplete UTF-8
 * sequence at the front of a buffer so that the next call can finish it. Close records the
 * channel's exit code, which GetExitCode then reports.
 */
using System;
using System.IO;
using System.Text;
using Rebex.TerminalEmulation;
using Rebex.TerminalEmulation.Core;
using Rebex.TerminalEmulation.Text;

namespace Rebex.TerminalEmulation.Channels
{
	internal class ShellChannelAdapter
	{
		public void SetChannel(ShellChannel channel)
		{
			this._channel = channel;
			this._exitCode = 0;
			this._hasExitCode = false;
		}

		public void SetOptions(TerminalOptions options)
		{
			this._options = options;
		}

		public int Poll()
		{
			ShellChannel shellChannel = this._channel;
			if (shellChannel == null)
			{
				// Returns -1 when no channel is set, the same value as a closed channel.
				return -1;
			}
			switch (shellChannel.Poll(1000))
			{
			case PollResult.NoData:
				return 0;
			case PollResult.DataAvailable:
				return 1;
			// Any result other than NoData or DataAvailable closes the channel and reports -1.
			default:
				this.Close();
				return -1;
			}
		}

		public int TerminalWidth
		{
			get
			{
				if (this._channel != null)
				{
					return this._channel.TerminalWidth;
				}
				return 0;
			}
		}

		public int TerminalHeight
		{
			get
			{
				if (this._channel != null)
				{
					return this._channel.TerminalHeight;
				}
				return 0;
			}
		}

		private void UpdateEncoding()
		{
			// This is a reference comparison, so the byte table is rebuilt only when a different
			// Encoding object is set.
			if (this._encoding == this._options.Encoding)
			{
				return;
			}
			this._encoding = this._options.Encoding;
			if (EncodingHelper.IsSingleByte(this._encoding))
			{
				byte[] allBytes = new byte[256];
				for (int i = 0; i < 256; i++)
				{
					allBytes[i] = (byte)i;
				}
				this._encoding.GetChars(allBytes, 0, 256, this._byteToChar, 0);
				this._encodingType = TextEncodingMode.EightBit;
				return;
			}
			// Any encoding that is not single-byte is decoded as UTF-8, by reading lead bytes.
			this._encodingType = TextEncodingMode.UTF8;
		}

		public int Receive(StringBuilder output)
		{
			if (this._channel == null)
			{
				return 0;
			}
			this.UpdateEncoding();
			// Reads into the free space after any bytes left over from the previous call.
			int received = this._channel.Receive(this._buffer, this._bufferCount, this._buffer.Length - this._bufferCount);
			if (received == 0)
			{
				// A read of zero bytes is treated as end of stream.
				this.Close();
				return 0;
			}
			this._bufferCount += received;
			int count = 0;
			int position = 0;
			while (position < this._bufferCount)
			{
				char c = '\0';
				bool skip = false;
				if (this._encodingType != TextEncodingMode.UTF8)
				{
					c = this._byteToChar[this._buffer[position]];
					position++;
				}
				else
				{
					int length = this._buffer[position];
					if (length < 128)
					{
						c = (char)length;
						position++;
					}
					else
					{
						// Lead-byte masks give the sequence length: 110xxxxx gives 2 and 1110xxxx
						// gives 3 (for example, 0xE2 & 0xF0 is 0xE0). Continuation bytes and
						// invalid lead bytes are dropped one at a time.
						if ((length & 224) == 192)
						{
							length = 2;
						}
						else if ((length & 240) == 224)
						{
							length = 3;
						}
						else if ((length & 248) == 240)
						{
							length = 4;
						}
						else
						{
							position++;
							skip = true;
						}
						if (!skip)
						{
							// For an incomplete sequence, the tail is moved to the buffer start
							// and Receive returns. For example, with 10 bytes and 0xE2 at position
							// 9, the check 9+3-1 >= 10 keeps 1 byte.
							if (position + length - 1 >= this._bufferCount)
							{
								int remaining = this._bufferCount - position;
								Array.Copy(this._buffer, position, this._buffer, 0, remaining);
								this._bufferCount = remaining;
								return count;
							}
							// _byteToChar doubles as scratch space here. Every decoded char except
							// the last is appended in the loop, and the last one goes through c.
							int decoded = this._options.Encoding.GetChars(this._buffer, position, length, this._byteToChar, 0);
							for (int i = 0; i < decoded - 1; i++)
							{
								output.Append(this._byteToChar[i]);
								count++;
							}
							c = this._byteToChar[decoded > 1 ? decoded - 1 : 0];
							position += length;
						}
					}
				}
				if (!skip)
				{
					output.Append(c);
					count++;
				}
			}
			this._bufferCount = 0;
			return count;
		}

		public void Send(string text)
		{
			if (this._channel == null)
			{
				return;
			}
			// In Pick mode, chars U+E000 to U+E0FF carry raw byte values, so U+E01B sends 0x1B.
			// Other chars are encoded one at a time.
			if (this._options.FunctionKeysMode == FunctionKeysMode.Pick)
			{
				byte[] charBytes = new byte[4];
				using (MemoryStream memoryStream = new MemoryStream(4))
				{
					for (int i = 0; i < text.Length; i++)
					{
						if (text[i] >= '\ue000' && text[i] <= '\ue0ff')
						{
							memoryStream.WriteByte((byte)(text[i] & 0xFF));
						}
						else
						{
							int count = this._options.Encoding.GetBytes(text, i, 1, charBytes, 0);
							memoryStream.Write(charBytes, 0, count);
						}
					}
					// GetBuffer together with Length sends only the bytes that were written.
					this._channel.Send(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
				}
			}
			else
			{
				byte[] bytes = this._options.Encoding.GetBytes(text);
				this._channel.Send(bytes, 0, bytes.Length);
			}
		}

		public void Send(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (this._channel == null)
			{
				return;
			}
			this._channel.Send(data, 0, data.Length);
		}

		public void Close()
		{
			ShellChannel sh = this._channel;
			if (sh == null)
			{
				return;
			}
			sh.Close();
			// The exit code is captured only for RemoteExecute channels. SetChannel clears it
			// again.
			if ((sh.Options & ShellChannelOptions.RemoteExecute) != ShellChannelOptions.None)
			{
				this._exitCode = sh.ExitCode;
				this._hasExitCode = true;
			}
		}

		public void SetTerminalSize(int width, int height)
		{
			if (this._channel == null)
			{
				return;
			}
			this._channel.SetTerminalSize(width, height);
		}

		public void SendBreak(int duration)
		{
			this._channel.SendBreak(duration);
		}

		public int GetExitCode(int defaultValue)
		{
			if (this._hasExitCode)
			{
				return this._exitCode;
			}
			return defaultValue;
		}

		public bool TreatExtendedDataAsNormal
		{
			get
			{
				return this._channel.TreatExtendedDataAsNormal;
			}
			set
			{
				this._channel.TreatExtendedDataAsNormal = value;
			}
		}

		private ShellChannel _channel;

		private TerminalOptions _options;

		private Encoding _encoding;

		internal TextEncodingMode _encodingType;

		/// <summary>
		/// Also holds an unfinished UTF-8 sequence between Receive calls.
		/// </summary>
		private readonly byte[] _buffer = new byte[16384];

		private readonly char[] _byteToChar = new char[256];

		private int _bufferCount;

		private int _exitCode;

		private bool _hasExitCode;
	}
}
