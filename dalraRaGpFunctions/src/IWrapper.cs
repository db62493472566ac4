/*
 * Disposable wrapper contract: holds support data, creates a file with a title and cancel tracker,
 * and saves it.
 */
using System;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    internal interface IWrapper : IDisposable
    {
        WrapperDataSupport Support { get; set; }
        void Create(string fileName, string title, ITrackCancel trackCancel);
        void Save();
    }
}
