/*
 * Helpers for Revit commands: a window handle lookup, a result dialog that can save an error
 * report, two ways to tidy a loop of curves, and a failure preprocessor. The classes share no
 * state, and each method works only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using System.Diagnostics;

namespace Core
{
	internal static class RevitWindowHandleHelper
	{
		/// <summary>
		/// Uses Revit's handle when uiApp is non-null and reports a non-zero one; otherwise falls
		/// back to the current process's main window handle.
		/// </summary>
		public static IntPtr GetMainWindowHandle(UIApplication uiApp)
		{
			IntPtr handle = uiApp?.MainWindowHandle ?? IntPtr.Zero;
			if (handle != IntPtr.Zero)
			{
				return handle;
			}

			return Process.GetCurrentProcess().MainWindowHandle;
		}
	}

	public class ShowResult
	{
		public void Show(string content)
		{
			TaskDialog mainDialog = new TaskDialog("Результат выполнения команды");
			mainDialog.MainContent = content;
			mainDialog.Show();
		}

		/// <summary>
		/// A non-empty errors string adds a notice, expandable error text and a save link that
		/// writes the errors to a chosen file; an empty one shows only the close link. Cancelling
		/// the file dialog just returns.
		/// </summary>
		public void Show(string content, string errors)
		{
			TaskDialog mainDialog = new TaskDialog("Результат выполнения команды");
			mainDialog.MainContent = content;
			if (errors.Length > 0)
			{
				mainDialog.MainContent += Environment.NewLine + "В процессе возникли ошибки, разверните подробное описание для их просмотра.";
				mainDialog.ExpandedContent = errors;
				mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Сохранить отчет");
			}
			mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Закрыть");
			TaskDialogResult tResult = mainDialog.Show();
			if (TaskDialogResult.CommandLink1 == tResult)
			{
				System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
				sfd.Filter = "Text files(*.txt)|*.txt|All files(*.*)|*.*";
				if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
					return;
				string path = sfd.FileName;
				File.WriteAllText(path, errors);
				System.Windows.Forms.MessageBox.Show("Файл сохранен");
			}
			if (TaskDialogResult.CommandLink2 == tResult)
			{
				mainDialog.Dispose();
			}
		}
	}

	public static class SortCurvesUtils
	{
		/// <summary>
		/// Returns a new list, one entry per input curve in the same order. When curve i and its
		/// successor (the last wraps to index 0) are both lines that don't meet, entry i becomes a
		/// line from i's start to the successor's start; any exception keeps the original curve.
		/// </summary>
		public static IList<Curve> SortCurves(IList<Curve> curves)
		{
			IList<Curve> orderedCurves = new List<Curve>();
			for (int i = 0; i < curves.Count; ++i)
			{
				try
				{
					if (i != curves.Count - 1)
					{
						if ((curves[i].GetType() == typeof(Line)) &
							(curves[i + 1].GetType() == typeof(Line)) &
							(curves[i].GetEndPoint(1) != curves[i + 1].GetEndPoint(0)))
						{
							Curve gap = Line.CreateBound(curves[i].GetEndPoint(0), curves[i + 1].GetEndPoint(0));
							orderedCurves.Add(gap);
						}
						else
						{
							orderedCurves.Add(curves[i]);
						}
					}
					else
					{
						if ((curves[i].GetType() == typeof(Line)) &
							(curves[0].GetType() == typeof(Line)) &
							(curves[i].GetEndPoint(1) != curves[0].GetEndPoint(0)))
						{
							Curve gap = Line.CreateBound(curves[i].GetEndPoint(0), curves[0].GetEndPoint(0));
							orderedCurves.Add(gap);
						}
						else
						{
							orderedCurves.Add(curves[i]);
						}
					}
				}
				catch
				{
					orderedCurves.Add(curves[i]);
				}
			}
			return orderedCurves;
		}

		/// <summary>
		/// Reorders in place so each curve starts where the previous one ends, within a fixed
		/// tolerance. Example: A ends at Q, B misses Q, C ends at Q: slot 1 gets a reversed copy of
		/// C starting at Q and B moves to C's old slot. If no later curve touches i's end, slot i+1
		/// is left as it is.
		/// </summary>
		public static void SortCurvesContiguous(IList<Curve> curves)
		{
			int count = curves.Count;

			for (int i = 0; i < count; i++)
			{
				XYZ endPoint = curves[i].GetEndPoint(1);

				for (int j = i + 1; j < count; j++)
				{
					if (curves[j].GetEndPoint(0).DistanceTo(endPoint) < 0.00520833333333333)
					{
						// switch curves[j] and curves[i+1]

						if (i + 1 != j)
						{
							var temp = curves[i + 1];
							curves[i + 1] = curves[j];
							curves[j] = temp;
						}

						break;
					}
					else if (curves[j].GetEndPoint(1).DistanceTo(endPoint) >= 0.00520833333333333)
					{
						// keep looking
						continue;
					}
					else
					{
						if (i + 1 != j)
						{
							// reverse the curve and switch it with [i+1]
							var temp = curves[i + 1];
							curves[i + 1] = CreateReversedCurve(curves[j]);
							curves[j] = temp;
						}
						else
						{
							curves[i + 1] = CreateReversedCurve(curves[j]);
						}

						break;
					}
				}
			}
		}

		/// <summary>
		/// Handles only lines and arcs, throwing for any other type; an arc is rebuilt through its
		/// end, start and normalized midpoint, so the shape stays and the direction flips.
		/// </summary>
		private static Curve CreateReversedCurve(Curve orig)
		{
			Curve reversedCurve;

			if (orig is Line line)
			{
				reversedCurve = Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
			}
			else if (orig is Arc arc)
			{
				reversedCurve = Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(0.5, true));
			}
			else
			{
				throw new Exception("CreateReversedCurve - Unreachable");
			}

			return reversedCurve;
		}
	}

	/// <summary>
	/// Warnings are deleted and processing continues; the first failure of any other severity
	/// returns a rollback at once. The two properties then describe that failure, or the last
	/// message seen, and stay empty when there are none.
	/// </summary>
	public class FailureHandler : IFailuresPreprocessor
	{
		public string ErrorMessage { get; set; }
		public string ErrorSeverity { get; set; }

		public FailureHandler()
		{
			ErrorMessage = "";
			ErrorSeverity = "";
		}

		public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
		{
			// инспектируем элементы, которые вызвали ошибку - в документе уже содержится перечень таких элементов
			IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
			foreach (FailureMessageAccessor fma in failureMessages)
			{
				FailureDefinitionId failID = fma.GetFailureDefinitionId();

				try
				{
					ErrorMessage = fma.GetDescriptionText();
				}
				catch
				{
					ErrorMessage = "Unknown Error";
				}

				try
				{
					// If reading or deleting fails, the message is skipped and the loop goes on to
					// the next one.
					FailureSeverity severity = fma.GetSeverity();
					ErrorSeverity = severity.ToString();

					if (severity == FailureSeverity.Warning)
					{
						failuresAccessor.DeleteWarning(fma);
					}
					else
					{
						return FailureProcessingResult.ProceedWithRollBack;
					}
				}
				catch
				{
				}
			}
			return FailureProcessingResult.Continue;
		}
	}
}
