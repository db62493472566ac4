/*
 * Carries the outcome of a publish run: a success flag, the error text, and the stack of undo
 * delegates the caller runs on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	class ShareResultInternal
	{
		public readonly Stack<Func<bool>> UndoStack;
		public readonly bool IsSucceeded;
		public readonly string Error;

		ShareResultInternal(bool isSucceeded, string error, Stack<Func<bool>> undoStack)
		{
			this.IsSucceeded = isSucceeded;
			this.Error = error;
			this.UndoStack = undoStack;
		}

		public static ShareResultInternal Fail(string errorMessage, Stack<Func<bool>> undoStack) =>
			new ShareResultInternal(false, errorMessage, undoStack);

		/// <summary>
		/// Joins the descriptions of only the error-level messages of a geoprocessing result, one
		/// per line.
		/// </summary>
		public static ShareResultInternal Fail(IGeoProcessorResult errResult, Stack<Func<bool>> undoStack)
		{
			var resultMessages = errResult.GetResultMessages();
			var messages = Utilities.MakeSequence<IGPMessage>(resultMessages.GetMessage, resultMessages.Count);
			var errorMessages = 
				from x in messages
				where x.IsError()
				select x.Description;
			return new ShareResultInternal(false, String.Join(Environment.NewLine, errorMessages), undoStack);
		}

		/// <summary>
		/// Error is null and the undo stack is empty.
		/// </summary>
		public static ShareResultInternal Success() => 
			new ShareResultInternal(true, null, new Stack<Func<bool>>());
	}
}
