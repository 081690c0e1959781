using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;

namespace Melsalio
{
	// Imprime texto a la impresora .NET.
	// http://msdn.microsoft.com/en-us/library/system.drawing.printing.printerdocument.aspx
	public static class Printer
	{
		private static Font font;
		private static string[] lines;
		private static int line;

		// Abre la impresora.
		// Parámetros: nombre de la impresora, manejador de la impresora abierta, 'null' para defaults.
		[DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

		// Cierra la impresora.
		// Parámetros: manejador de la impresora.
		[DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool ClosePrinter(IntPtr hPrinter);
		
		// Inicia un trabajo de impresora.
		// Parámetros: manejador de la impresora, nivel de información (1), estructura DocInfo.
		[DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

		// Cierra el trabajo de impresora.
		// Parámetros: manejador de la impresora.
		[DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);
		
		// Inicia página del trabajo de impresión.
		// Parámetros: manejador de la impresora.
		[DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		// Cierra página del trabajo de impresión.
		// Parámetros: manejador de la impresora.
		[DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);
		
		// Envía bytes al búfer de impresión.
		// Parámetros: manejador de la impresora, bytes a escribir, número de bytes a escribir, número de bytes escritos.
		[DllImport("winspool.drv", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

		// Estructura de inicio de trabajo de impresión.
		[StructLayout(LayoutKind.Sequential)]
		public class DOCINFOA
		{
			[MarshalAs (UnmanagedType.LPStr)] public string pDocName;
			[MarshalAs (UnmanagedType.LPStr)] public string pOutputFile;
			[MarshalAs (UnmanagedType.LPStr)] public string pDataType;
		}

		// Recupera la lista de impresoras instaladas.
		public static string List()
		{
			string list = "";
			foreach (string printer in PrinterSettings.InstalledPrinters)
			{
				if (list.Length > 0) list += "|";
				list += printer;
			}
			return list;
		}

		// Imprime el documento a la impresora proporcionada.
		public static bool Print(string name, string printer, string type, string text)
		{
			if (type.Equals("reg")) return PrintDocument(name, printer, text);
			return PrintRaw(name, printer, text);
		}

		private static bool PrintRaw(string name, string printer, string text)
		{
			bool ok = false;
			IntPtr h = IntPtr.Zero;
			if (OpenPrinter(printer, out h, IntPtr.Zero))
			{
				DOCINFOA di = new DOCINFOA();
				di.pDocName = name;
				di.pDataType = "RAW";
				if (StartDocPrinter(h, 1, di))
				{
					if (StartPagePrinter(h))
					{
						// The ANSI copy has one byte per char, so text.Length matches the byte
						// count as long as every char maps to a single byte.
						IntPtr ptr = Marshal.StringToCoTaskMemAnsi(text);
						int written = 0;
						ok = WritePrinter(h, ptr, text.Length, out written);
						Marshal.FreeCoTaskMem(ptr);
						EndPagePrinter(h);
					}
					EndDocPrinter(h);
				}
				ClosePrinter(h);
			}
			// Reports only the last Win32 error, which may come from any of the failed spooler
			// calls.
			if (!ok) Console.WriteLine("Print, Error " + Marshal.GetLastWin32Error());
			return ok;
		}

		/// <summary>
		/// The lines and the cursor are static, so two overlapping print jobs would share state;
		/// the font is created once and reused.
		/// </summary>
		private static bool PrintDocument(string name, string printer, string text)
		{
			lines = text.Split(new char[] {'\n'});
			line = 0;
			try
			{
				if (font == null) font = new Font("Lucida Console", 8);
				PrintDocument pd = new PrintDocument() 
				{ 
					DocumentName = name,
		  			PrinterSettings = { PrinterName = printer }, 
		  			DefaultPageSettings = { Margins = { Left = 0, Right = 0, Top = 0, Bottom = 0 } } 
				};
		  		pd.PrintPage += PrintPage;
		  		pd.Print();
			}
			catch (Exception) { return false; }
			return true;
		}

		// Son las características del rollo de papel 2.25" x ? (pulgadas).
		// El cero en la esquina superior izquierda se puede mover un poco más
		// a la derecha o hacia abajo con las propiedades 'Margin'. El rectángulo
		// es el área imprimible. Los márgenes son diferentes en cada máquina.
		// Control del avance del papel.
		// El método se llama repetidamente hasta que su estado está completo: PrintPage.HasMorePages.
		private static void PrintPage(object sender, PrintPageEventArgs ev)
		{
			// Arbitrary. It would have been better to pass some context.
			int margin = ev.PageBounds.Width > 350 ? 25 : 0;
			// The height of one line in page units; linesPerPage is then how many lines fit, e.g.
			// 1100 high with 12.5 per line gives 88.
			float lineHeight = font.GetHeight(ev.Graphics);
			float linesPerPage = (ev.PageBounds.Height - 2 * margin) / lineHeight;
			for (int i = 0; i < linesPerPage && line < lines.Length; i++)
			{
				// The vertical position of row i within the current page.
				float y = margin + i * lineHeight;
				ev.Graphics.DrawString(lines[line], font, Brushes.Black, margin, y, new StringFormat());
				line++;
			}
			// Printing continues on a new page while lines remain, and line carries the position
			// across PrintPage calls.
			ev.HasMorePages = line < lines.Length;
		}
	}
}
