/*
 * COM contract: run with a parameter object, then read any execution errors as text.
 */
using System;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    [Guid("900C34A0-679B-47B5-8512-129506C444EC")]
    [ComVisible(true)]
    public interface ICreateTAFromSubgeography
    {
        void Execute(ICreateTAFromSubgeographyParameters parameters);
        string ExecutionErrors { get; }
    }
}
