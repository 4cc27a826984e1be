/*
 * Reads a variable-length string from a native node function into a StringBuilder, enlarging the
 * buffer until the text fits.
 */
using System;
using System.Text;

namespace Lorretor
{
	internal static class StringUtils
	{
		// SingleStringFunctionNode
		internal delegate LorretorError SingleStringFunctionNode(IntPtr hNode, System.Text.StringBuilder myString, ref IntPtr pSize);

		/// <summary>
		/// The buffer grows by one base size per try: B, then 2B, then 3B. The loop ends when the
		/// size reported back differs from the buffer size, so a string that exactly fills a buffer
		/// causes one more try with a larger one.
		/// </summary>
		internal static String GetString(IntPtr nodeHandle, SingleStringFunctionNode func)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int mult = 0;
			int size;
			IntPtr pSize;
			do
			{
				mult++;
				size = mult * LorretorConst.LORRETOR_STRING_BASE_SIZE;
				pSize = (IntPtr)size;

				sb.Capacity = size;
				ErrorHandling.ManageError(func(nodeHandle, sb, ref pSize));
			} while (pSize.ToInt64() == size);

			return sb.ToString();
		}
	}
}
