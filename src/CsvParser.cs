/*
 * Splits one line into fields with a state machine: each character is classed as quote, separator
 * or other, the table picks the next state, and PerformAction appends the character, closes a
 * field or discards the row. Quoted fields may hold the separator and doubled quotes.
 */
using System;
using System.Text;
using System.Collections;

namespace Alnotor.ZalvaVik
{
	public class CsvParser
	{
		/// <summary>
		/// Returns an empty list, then padded with nulls to FieldsCount, for null, empty,
		/// '#'-prefixed or malformed lines such as an unterminated quote. a;"b;c"; gives a, b;c and
		/// an empty last field.
		/// </summary>
		public static ArrayList ParseLine(string strInputString, char separator, int FieldsCount = 0)
		{
			if (strInputString == null || strInputString == string.Empty)
				return new ArrayList();

			string _line = strInputString.Trim();
			if ((_line.Length > 0) && (_line[0] == '#'))
				return new ArrayList();

			int i = 0; //счетчик по символам строки
			int N;  //длина входной строки
			StringBuilder chrOutputChar = new StringBuilder();
			ArrayList ReturnResult = new ArrayList();

			N = strInputString.Length;
			chrOutputChar = chrOutputChar.Append("");
			int intCurrState = 0;
			int[][] State = new int[9][];
			State[0] = new int[] { 2, 0, 1, 5 };
			State[1] = new int[] { 6, 0, 1, 5 };
			State[2] = new int[] { 4, 3, 3, 6 };
			State[3] = new int[] { 4, 3, 3, 6 };
			State[4] = new int[] { 2, 8, 6, 7 };
			State[5] = new int[] { 5, 5, 5, 5 };
			State[6] = new int[] { 6, 6, 6, 6 };
			State[7] = new int[] { 5, 5, 5, 5 };
			State[8] = new int[] { 0, 0, 0, 0 };

			for (i = 0; i < N; i++)
			{
				intCurrState = State[intCurrState][GetInputID(strInputString[i], separator)];



				PerformAction(ref intCurrState, strInputString[i], ref chrOutputChar, ref ReturnResult);
			}

			// End of line, fed as a fourth input, closes the pending field or clears the list if a
			// quote is still open.
			intCurrState = State[intCurrState][3];
			PerformAction(ref intCurrState, '\0', ref chrOutputChar, ref ReturnResult);

			if ((ReturnResult.Count < FieldsCount))
			{
				for (int k = ReturnResult.Count; k < FieldsCount; k++)
					ReturnResult.Add(null);
			}

			return ReturnResult;
		}


		static int GetInputID(char chrInput, char separator)
		{
			if (chrInput == '\"')
				return 0;
			else if (chrInput == separator)
				return 1;
			else
				return 2;
		}
		/// <summary>
		/// States 7 and 8 drop the closing quote that state 4 appended before storing the field.
		/// </summary>
		static void PerformAction(ref int intCurrState, char chrInputChar,
				  ref StringBuilder strElem, ref ArrayList alParsedCsv)
		{
			string strTemp = null;

			switch (intCurrState)
			{
				case 0:
					strTemp = strElem.ToString();
					alParsedCsv.Add(strTemp);
					strElem = new StringBuilder();
					break;

				case 1:
				case 3:
				case 4:
					strElem.Append(chrInputChar);
					break;

				case 5:
					strTemp = strElem.ToString();
					alParsedCsv.Add(strTemp);
					break;

				case 6:
					alParsedCsv.Clear();
					break;

				case 7:
					strElem.Remove(strElem.Length - 1, 1);
					strTemp = strElem.ToString();
					alParsedCsv.Add(strTemp);
					strElem = new StringBuilder();
					intCurrState = 5;
					break;

				case 8:
					strElem.Remove(strElem.Length - 1, 1);
					strTemp = strElem.ToString();
					alParsedCsv.Add(strTemp);
					strElem = new StringBuilder();
					intCurrState = 0;
					break;
			}
		}
	}
}
