/*
 * Turns mouse input into per-cell callbacks for the drawing tools. A click or drag applies the
 * action along Bresenham lines between successive cursor cells. Shift at mouse down starts a
 * rectangle that is applied on release, and a Shift+Alt click draws a line from the last set cell.
 * Three positions are tracked: the mouse-down anchor, the end of the last drawn segment and the
 * last set cell. Activate must run before Update so these start at the cursor.
 */
using System;
using Torvovik;
using UnityEngine;

namespace GameModes.Tools
{
	public class WorldEditorLineTool
	{
		private int mouseDownRow;
		private int mouseDownColumn;

		/// <summary>
		/// End of the previous segment; the next segment starts here and LineFillOne skips it, so
		/// the cell is not applied twice.
		/// </summary>
		private int lastLineStartRow;
		private int lastLineStartColumn;

		public bool RectFill { get; private set; }
		public int LastSetRow { get; private set; }
		public int LastSetColumn { get; private set; }

		public void Activate(int row, int column)
		{
			UpdateMouseDown(row, column);

			LastSetRow = row;
			LastSetColumn = column;

			RectFill = false;
		}

		public void Update(int row, int column, Action<int, int> action)
		{
			if (TorvovikInput.MouseDown)
			{
				UpdateMouseDown(row, column);
				// Rectangle mode starts only if Shift is down on the click frame.
				RectFill = TorvovikInput.Shift;
			}

			if (TorvovikInput.Shift && TorvovikInput.Alt)
			{
				if (TorvovikInput.MouseDown)
				{
					// Setting the segment start to the last set cell makes LineFillOne skip that
					// already-applied cell.
					lastLineStartRow = LastSetRow;
					lastLineStartColumn = LastSetColumn;
					OnLineFill(row, column, LastSetRow, LastSetColumn, action);
				}
			}

			if (!TorvovikInput.Alt)
			{
				if (TorvovikInput.MouseHeldDown)
				{
					if (RectFill)
					{
						// Letting go of Shift mid-drag cancels the rectangle without applying it
						// and restarts freehand drawing from the cursor.
						RectFill = RectFill && TorvovikInput.Shift;
						if (RectFill)
							return;

						UpdateMouseDown(row, column);
					}
					else if (lastLineStartRow == row && lastLineStartColumn == column)
					{
						if (TorvovikInput.MouseDown)
						{
							action(row, column);
							UpdateLastSet(row, column);
						}
					}
					else
						OnLineFill(row, column, lastLineStartRow, lastLineStartColumn, action);
				}
				else if (TorvovikInput.MouseUp)
				{
					// On release the rectangle between the mouse-down cell and the release cell is
					// applied.
					if (RectFill)
					{
						RectFill = false;

						RectangleFill(row, column, mouseDownRow, mouseDownColumn, action);
						UpdateLastSet(row, column);
					}
				}
			}
			else
				RectFill = false;
		}

		private void UpdateLastSet(int row, int column)
		{
			LastSetRow = row;
			LastSetColumn = column;
		}

		private void UpdateMouseDown(int row, int column)
		{
			lastLineStartRow = mouseDownRow = row;
			lastLineStartColumn = mouseDownColumn = column;
		}

		private void OnLineFill(int row, int column, int fromRow, int fromColumn, Action<int, int> action)
		{
			LineFill(row, column, fromRow, fromColumn, (r, c) => LineFillOne(r, c, action));
			UpdateLastSet(row, column);

			lastLineStartRow = row;
			lastLineStartColumn = column;
		}

		private void LineFillOne(int row, int column, Action<int, int> action)
		{
			if (row == lastLineStartRow && column == lastLineStartColumn)
				return;

			action(row, column);
		}

		/// <summary>
		/// Lets callers preview the pending rectangle from the stored anchor without changing any
		/// state.
		/// </summary>
		public void RectangleFill(int row, int column, Action<int, int> action)
		{
			RectangleFill(row, column, mouseDownRow, mouseDownColumn, action);
		}

		/// <summary>
		/// Bresenham's line from (fromRow, fromColumn) to (row, column), ends included. Example:
		/// (0,0) to (2,4) gives dx=4, dy=2, error=2 and visits (0,0), (0,1), (1,2), (1,3), (2,4).
		/// </summary>
		public static void LineFill(int row, int column, int fromRow, int fromColumn, Action<int, int> action)
		{
			var dx = Mathf.Abs(column - fromColumn);
			var signedX = fromColumn < column ? 1 : -1;

			var dy = Mathf.Abs(row - fromRow);
			var signedY = fromRow < row ? 1 : -1;

			// Integer halving: the error starts at dx/2 for flat lines and at -dy/2 for steep
			// ones.
			var error = ((dx > dy) ? dx : -dy) / 2;
			var error2 = 0;

			while (true)
			{
				action(fromRow, fromColumn);

				if (fromColumn == column && fromRow == row)
					break;

				error2 = error;

				if (error2 > -dx)
				{
					error -= dy;
					fromColumn += signedX;
				}

				if (error2 < dy)
				{
					error += dx;
					fromRow += signedY;
				}
			}
		}

		/// <summary>
		/// Inclusive rectangle, whatever the order of its corners.
		/// </summary>
		private static void RectangleFill(int row, int column, int fromRow, int fromColumn, Action<int, int> action)
		{
			var maxRow = Mathf.Max(fromRow, row);
			var minColumn = Mathf.Min(fromColumn, column);
			var maxColumn = Mathf.Max(fromColumn, column);

			for (var r = Mathf.Min(fromRow, row); r <= maxRow; r++)
			for (var c = minColumn; c <= maxColumn; c++)
				action(r, c);
		}
	}
}
