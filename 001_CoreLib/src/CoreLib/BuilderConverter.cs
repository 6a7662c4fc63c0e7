/*
 * Represents a color as a packed 24-bit red-green-blue integer plus a separate alpha byte. Factory
 * methods build it from byte channels, from 0–1 float channels, from a hexadecimal string, or from
 * hue, saturation and value. Float and HSV input is scaled to bytes and then goes through the byte
 * overload, which does the packing. Read-only properties unpack each channel back to a byte or to
 * a 0–1 float.
 */
using System;
using System.Globalization;

namespace CoreLib
{
	public class BuilderConverter
	{
		/// <summary>
		/// Red sits in bits 16–23, green in 8–15 and blue in 0–7, so 0x123456 means red 0x12, green
		/// 0x34 and blue 0x56.
		/// </summary>
		private int rgb;
		byte alpha;
		public BuilderConverter(int rgb, byte alpha = 255)
		{
			this.rgb = rgb;
			Alpha = alpha;
		}

		/// <summary>
		/// Each access parses the hex text again and returns a new instance with alpha 255.
		/// </summary>
		public static BuilderConverter HideDevice { get { return ConnectOutline(StreamEventArgs.HideDevice(59096)); } }
		public static BuilderConverter JoinBookmark { get { return ConnectOutline(StreamEventArgs.HideDevice(59109)); } }
		public static BuilderConverter EnableEditor { get { return ConnectOutline(StreamEventArgs.HideDevice(59122)); } }
		public static BuilderConverter UnregisterServer { get { return ConnectOutline(StreamEventArgs.HideDevice(59135)); } }
		public static BuilderConverter LoadPackage { get { return ConnectOutline(StreamEventArgs.HideDevice(59148)); } }
		public static BuilderConverter ExtractEditor { get { return ConnectOutline(StreamEventArgs.HideDevice(59161)); } }
		public static BuilderConverter OrderXmlFile { get { return ConnectOutline(StreamEventArgs.HideDevice(59176)); } }
		/// <summary>
		/// Shifting and then casting to byte keeps only the eight bits of one channel.
		/// </summary>
		public byte HideProcess { get { return (byte)(rgb >> 16); } }
		public byte CopyPage { get { return (byte)(rgb >> 8); } }
		public byte OrderStub { get { return (byte)(rgb >> 0); } }
		public byte Alpha { get { return alpha; } private set { alpha = value; } }
		/// <summary>
		/// The float views divide by 255, so byte 255 gives 1.0 and byte 51 gives 0.2.
		/// </summary>
		public float DeployConfig { get { return HideProcess / 255.0f; } }
		public float SearchStore { get { return CopyPage / 255.0f; } }
		public float QuoteNode { get { return OrderStub / 255.0f; } }
		public float ExtractMethod { get { return Alpha / 255.0f; } }
		public string ReduceFunction { get { return IconOptions.HideDevice(HideProcess.ToString(StreamEventArgs.HideDevice(59189)), CopyPage.ToString(StreamEventArgs.HideDevice(59189)), OrderStub.ToString(StreamEventArgs.HideDevice(59189))); } }

		public static BuilderConverter UpdateAction(byte red, byte green, byte blue, byte alpha = 255)
		{
			// Packs the channels, for example red 0x12, green 0x34 and blue 0x56 into 0x123456.
			return new BuilderConverter(red << 16 | green << 8 | blue << 0, alpha);
		}
		public static BuilderConverter UpdateAction(float red, float green, float blue, float alpha = 1.0f)
		{
			// The casts truncate, so 0.5f becomes 127 (127.5 rounded down), not 128.
			return UpdateAction((byte)(red * 255.0f), (byte)(green * 255.0f), (byte)(blue * 255.0f), (byte)(alpha * 255.0f));
		}
		public static BuilderConverter ConnectOutline(string hex, float alpha = 1.0f)
		{
			// The hex text carries only the color; alpha comes from the float argument.
			return new BuilderConverter(int.Parse(hex, NumberStyles.HexNumber), (byte)(alpha * 255.0f));
		}
		public static BuilderConverter PrintIcon(float hue, float saturation, float value, float alpha = 1.0f)
		{
			int red = 0;
			int green = 0;
			int blue = 0;
			// With zero saturation there is no hue, so every channel takes the value, rounded: a
			// value of 0.5 gives 128.
			if (saturation == 0)
			{
				int gray = (int)(value * 255.0f + 0.5f);
				blue = gray;
				green = gray;
				red = gray;
			}
			else
			{
				// Keeping only the fractional part wraps the hue, so 1.25 acts like 0.25 and −0.25
				// like 0.75; scaling by six picks one of six color sectors.
				float sector = (hue - (float)System.Math.Floor(hue)) * 6f;
				float fraction = sector - (float)System.Math.Floor(sector);
				float p = value * (1f - saturation);
				float q = value * (1f - saturation * fraction);
				float t = value * (1f - saturation * (1f - fraction));
				// Each sector sets one channel to value and one to p, and the third follows
				// fraction through q or t. For example, hue 0.5 with saturation and value of 1
				// gives sector 3 and p 0, q 1, so red 0, green 255 and blue 255.
				switch ((int)sector)
				{
					case 0:
						red = (int)(value * 255.0f + 0.5f);
						green = (int)(t * 255.0f + 0.5f);
						blue = (int)(p * 255.0f + 0.5f);
						break;
					case 1:
						red = (int)(q * 255.0f + 0.5f);
						green = (int)(value * 255.0f + 0.5f);
						blue = (int)(p * 255.0f + 0.5f);
						break;
					case 2:
						red = (int)(p * 255.0f + 0.5f);
						green = (int)(value * 255.0f + 0.5f);
						blue = (int)(t * 255.0f + 0.5f);
						break;
					case 3:
						red = (int)(p * 255.0f + 0.5f);
						green = (int)(q * 255.0f + 0.5f);
						blue = (int)(value * 255.0f + 0.5f);
						break;
					case 4:
						red = (int)(t * 255.0f + 0.5f);
						green = (int)(p * 255.0f + 0.5f);
						blue = (int)(value * 255.0f + 0.5f);
						break;
					case 5:
						red = (int)(value * 255.0f + 0.5f);
						green = (int)(p * 255.0f + 0.5f);
						blue = (int)(q * 255.0f + 0.5f);
						break;
				}
			}

			return UpdateAction(Convert.ToByte(red), Convert.ToByte(green), Convert.ToByte(blue), (byte)(alpha * 255.0f));
		}
	}
}
