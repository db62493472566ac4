/*
 * Reads install locations for a Centrus locator and Centrus Desktop from the Windows registry, and
 * turns an image file into an ArcGIS picture marker symbol. The registry readers return an empty
 * string when the value is absent, so callers should test for "" and not for null. The symbol
 * builder first re-encodes the image as a BMP in a temporary directory and then loads that file as
 * a bitmap marker.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	public abstract class CSSUtilities
	{
		public static string GetCentrusDataPath()
		{
			object obj = BARegistryUtilities.GetValue(RegistryRoots.HKEY_LOCAL_MACHINE, @"SOFTWARE\Centrus\ESRILocator", "DataPath");
			if (obj == null)
				obj = "";

			return obj.ToString();
		}

		public static string GetUSZ9Path()
		{
			object obj = BARegistryUtilities.GetValue(RegistryRoots.HKEY_LOCAL_MACHINE, @"SOFTWARE\Centrus\ESRILocator", "Z9File");
			if (obj == null)
				obj = "";

			return obj.ToString();		
		}

		public static string GetCentrusDesktopPath()
		{
			try
			{
				object obj = BARegistryUtilities.GetValue(RegistryRoots.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Centrus Desktop", "UninstallString");
				if (obj == null)
					obj = "";

				// Uninstall strings can carry arguments after the executable. Cutting just after
				// the first ".EXE" keeps only its path, so 'C:\APP\UNINST.EXE /S' becomes
				// 'C:\APP\UNINST.EXE', whose directory is C:\APP. The result is upper-cased.
				string str = obj.ToString();
				str = str.ToUpper();
				int pos = -1;
				if ((pos = str.IndexOf(".EXE")) != -1)
					str = str.Substring(0, pos+4);

				string path = Path.GetDirectoryName(str);
				// The directory counts only if Centrus.exe sits in it. An uninstaller stored
				// elsewhere yields "".
				if (!File.Exists(Path.Combine(path, "Centrus.exe")))
					return "";

				return path;
			}
			catch
			{
				Logger.Trace("Failed to get Centrus Desktop Location");
			}
			return "";
		}

		public static IPictureMarkerSymbol CreatePictureMarkerSymbol(string picFile, int picSymSize)
		{
			// Create a bitmap because EMF is not supported
			bool isEmf = (Path.GetExtension(picFile).ToLower() == ".emf");
			using (TempDirectory td = new TempDirectory(false))
			{
				string picFileName = Path.Combine(td.Path, "image.bmp");
				using (Image emfImage = isEmf ? Image.FromFile(picFile) : Image.FromFile(picFile))
				{
					using (Bitmap image = new Bitmap(emfImage))
						image.Save(picFileName, ImageFormat.Bmp);
				}

				// The marker is built from the BMP written above, not from the caller's file, so
				// every input format ends up as esriIPictureBitmap.
				IPictureMarkerSymbol pictureSymbol = new PictureMarkerSymbol();
				pictureSymbol.CreateMarkerSymbolFromFile(esriIPictureType.esriIPictureBitmap, picFileName);
				pictureSymbol.Size = picSymSize;
				return pictureSymbol;
			}
		}
	}
}
