// Stand-in for the NGraphics drawing library: the geometry, colour, pen, brush, font, path and
// canvas types that the graph rendering and the e-mail graph attachments draw with. SkiaCanvas
// does the drawing and the PNG writing with SkiaSharp. Text is placed at its baseline, rotation is
// in degrees, colour components run from 0 to 1.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace NGraphics
{
	public struct Size
	{
		public double Width, Height;
		public Size(double width, double height) { Width = width; Height = height; }
	}

	public struct Point
	{
		public double X, Y;
		public Point(double x, double y) { X = x; Y = y; }
	}

	public struct Rect
	{
		public double X, Y, Width, Height;
		public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
		public Rect(Size size) : this(0, 0, size.Width, size.Height) { }
		public double Bottom => Y + Height;

		/// <summary>Grows the rectangle by dx on the left and right and dy on the top and bottom (shrinks when negative).</summary>
		public void Inflate(double dx, double dy) { X -= dx; Y -= dy; Width += 2 * dx; Height += 2 * dy; }

		internal SKRect ToSK() => SKRect.Create((float)X, (float)Y, (float)Width, (float)Height).Standardized;
	}

	public struct Color
	{
		internal readonly double R, G, B, A;
		public Color(double red, double green, double blue, double alpha = 1) { R = red; G = green; B = blue; A = alpha; }

		/// <summary>Hue, saturation, brightness and alpha, each from 0 to 1.</summary>
		public static Color FromHSB(double hue, double saturation, double brightness, double alpha = 1)
		{
			double h = (hue - Math.Floor(hue)) * 6, f = h - Math.Floor(h);
			double p = brightness * (1 - saturation), q = brightness * (1 - saturation * f), t = brightness * (1 - saturation * (1 - f));
			switch ((int)h)
			{
				case 0: return new Color(brightness, t, p, alpha);
				case 1: return new Color(q, brightness, p, alpha);
				case 2: return new Color(p, brightness, t, alpha);
				case 3: return new Color(p, q, brightness, alpha);
				case 4: return new Color(t, p, brightness, alpha);
				default: return new Color(brightness, p, q, alpha);
			}
		}

		public Color WithAlpha(double alpha) => new Color(R, G, B, alpha);

		internal SKColor ToSK() => new SKColor(Byte(R), Byte(G), Byte(B), Byte(A));
		private static byte Byte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
	}

	public static class Colors
	{
		public static readonly Color Black = new Color(0, 0, 0);
		public static readonly Color White = new Color(1, 1, 1);
		public static readonly Color LightGray = new Color(211 / 255.0, 211 / 255.0, 211 / 255.0);
		public static readonly Color Clear = new Color(0, 0, 0, 0);
	}

	public class Pen
	{
		public Pen(Color color, double width = 1) { Color = color; Width = width; }
		public Color Color { get; }
		public double Width { get; }
	}

	public abstract class Brush { }

	public class SolidBrush : Brush
	{
		public SolidBrush(Color color) { Color = color; }
		public Color Color { get; }
	}

	public class Font
	{
		public Font(string family, double size) { Family = family; Size = size; }
		public string Family { get; }
		public double Size { get; }
	}

	public enum TextAlignment { Left }

	public struct TextMetrics
	{
		/// <summary>Width of the text and height of one line (ascent plus descent).</summary>
		public Size Size;
		public double Width => Size.Width;
	}

	public abstract class PathOp
	{
		public Point Point;
		protected PathOp(double x, double y) { Point = new Point(x, y); }
	}

	public class MoveTo : PathOp { public MoveTo(double x, double y) : base(x, y) { } }

	public class LineTo : PathOp { public LineTo(double x, double y) : base(x, y) { } }

	/// <summary>A drawing surface; a null pen draws no outline, a null brush no fill (text with neither is black).</summary>
	public interface ICanvas
	{
		void SaveState();
		void RestoreState();
		void Translate(double dx, double dy);
		void Scale(double sx, double sy);
		void Rotate(double degrees);
		TextMetrics MeasureText(string text, Font font);
		void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush);
		void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush);
		void DrawRectangle(Rect frame, Size corner, Pen pen, Brush brush);
		void DrawEllipse(Rect frame, Pen pen, Brush brush);
	}

	public interface IImage
	{
		void SaveAsPng(Stream stream);
	}

	public interface IImageCanvas : ICanvas
	{
		IImage GetImage();
	}

	public static class CanvasEx
	{
		public static void Scale(this ICanvas canvas, double s) => canvas.Scale(s, s);
		public static void FillRectangle(this ICanvas canvas, Rect frame, Brush brush) => canvas.DrawRectangle(frame, default, null, brush);
		public static void FillRectangle(this ICanvas canvas, Rect frame, Color color) => canvas.FillRectangle(frame, new SolidBrush(color));
		public static void FillRectangle(this ICanvas canvas, double x, double y, double width, double height, Color color) => canvas.FillRectangle(new Rect(x, y, width, height), color);
		public static void StrokeRectangle(this ICanvas canvas, Rect frame, Color color, double width = 1) => canvas.DrawRectangle(frame, default, new Pen(color, width), null);
		public static void DrawRectangle(this ICanvas canvas, Rect frame, Pen pen, Brush brush) => canvas.DrawRectangle(frame, default, pen, brush);
		public static void DrawRectangle(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush) => canvas.DrawRectangle(new Rect(x, y, width, height), default, pen, brush);
		public static void DrawEllipse(this ICanvas canvas, double x, double y, double width, double height, Pen pen, Brush brush) => canvas.DrawEllipse(new Rect(x, y, width, height), pen, brush);
		public static void DrawLine(this ICanvas canvas, double x1, double y1, double x2, double y2, Color color, double width = 1) =>
			canvas.DrawPath(new PathOp[] { new MoveTo(x1, y1), new LineTo(x2, y2) }, new Pen(color, width), null);
		public static void DrawText(this ICanvas canvas, string text, Point point, Font font, Brush brush) =>
			canvas.DrawText(text, new Rect(point.X, point.Y, 0, 0), font, TextAlignment.Left, null, brush);
	}

	/// <summary>An in-memory raster canvas on SkiaSharp; GetImage().SaveAsPng writes what was drawn.</summary>
	public class SkiaCanvas : IImageCanvas
	{
		private readonly SKSurface surface;
		private SKCanvas Canvas => surface.Canvas;

		public SkiaCanvas(Size size)
		{
			surface = SKSurface.Create(new SKImageInfo(Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height))));
		}

		public void SaveState() => Canvas.Save();
		public void RestoreState() => Canvas.Restore();
		public void Translate(double dx, double dy) => Canvas.Translate((float)dx, (float)dy);
		public void Scale(double sx, double sy) => Canvas.Scale((float)sx, (float)sy);
		public void Rotate(double degrees) => Canvas.RotateDegrees((float)degrees);

		public TextMetrics MeasureText(string text, Font font)
		{
			using var skFont = ToSK(font);
			skFont.GetFontMetrics(out var metrics);
			return new TextMetrics { Size = new Size(skFont.MeasureText(text ?? ""), metrics.Descent - metrics.Ascent) };
		}

		public void DrawText(string text, Rect frame, Font font, TextAlignment alignment, Pen pen, Brush brush)
		{
			using var skFont = ToSK(font);
			Paint(pen, brush ?? (pen == null ? new SolidBrush(Colors.Black) : null), paint => Canvas.DrawText(text ?? "", (float)frame.X, (float)frame.Y, SKTextAlign.Left, skFont, paint));
		}

		public void DrawPath(IEnumerable<PathOp> ops, Pen pen, Brush brush)
		{
			using var builder = new SKPathBuilder();
			foreach (var op in ops)
			{
				if (op is MoveTo) builder.MoveTo((float)op.Point.X, (float)op.Point.Y);
				else builder.LineTo((float)op.Point.X, (float)op.Point.Y);
			}
			using var path = builder.Detach();
			Paint(pen, brush, paint => Canvas.DrawPath(path, paint));
		}

		public void DrawRectangle(Rect frame, Size corner, Pen pen, Brush brush) =>
			Paint(pen, brush, paint => Canvas.DrawRoundRect(frame.ToSK(), (float)corner.Width, (float)corner.Height, paint));

		public void DrawEllipse(Rect frame, Pen pen, Brush brush) => Paint(pen, brush, paint => Canvas.DrawOval(frame.ToSK(), paint));

		public IImage GetImage() => new Image(surface.Snapshot());

		/// <summary>Fills with the brush, then strokes with the pen; either may be null.</summary>
		private static void Paint(Pen pen, Brush brush, Action<SKPaint> draw)
		{
			if (brush is SolidBrush solid)
			{
				using var fill = new SKPaint { Color = solid.Color.ToSK(), Style = SKPaintStyle.Fill, IsAntialias = true };
				draw(fill);
			}
			if (pen != null)
			{
				using var stroke = new SKPaint { Color = pen.Color.ToSK(), Style = SKPaintStyle.Stroke, StrokeWidth = (float)pen.Width, IsAntialias = true };
				draw(stroke);
			}
		}

		private static SKFont ToSK(Font font) => new SKFont(SKTypeface.FromFamilyName(font.Family) ?? SKTypeface.Default, (float)font.Size);

		private class Image : IImage
		{
			private readonly SKImage image;
			public Image(SKImage image) { this.image = image; }
			public void SaveAsPng(Stream stream)
			{
				using var data = image.Encode(SKEncodedImageFormat.Png, 100);
				data.SaveTo(stream);
			}
		}
	}
}
