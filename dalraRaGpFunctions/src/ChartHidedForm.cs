/*
 * Hidden Windows form that hosts a chart ActiveX control and renders charts from a chart file into
 * PNG images. The constructor reads a resolution multiplier and a line width from the extension's
 * global properties. Both export overloads load the chart file and set the chart type and axes.
 * They then scale the requested size by the multiplier and cap each side at 3500 pixels before
 * exporting with that line width. SetAxesPositions stores the last axis centres so the first
 * export overload can restore them after it resets the axes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using BA9ChartLib;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
	[GuidAttribute("D19F337E-8904-4000-B763-656CF185DD31")]
	public class ChartHidedForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Stays -1 when the property text fails to parse as an integer, and is then passed as is
		/// to the export call. It becomes 1 when any other exception occurs, such as the property
		/// set being null.
		/// </summary>
		int m_nLineWidth = -1; 
		/// <summary>
		/// Multiplies both export dimensions; a parsed value of zero or below is replaced by 1.
		/// </summary>
		int m_nCoeff = 1;
		private AxBA9ChartLib.AxBA9ChartCtrl chartCtrl;

		/// <summary>
		/// A negative value means no axis centre has been stored yet, so ExportChart skips
		/// reapplying it.
		/// </summary>
		double m_Index = -1.0;
		double m_Percent = -1.0;

		private System.ComponentModel.Container components = null;

		public ChartHidedForm()
		{
			InitializeComponent();

			BAInterfaces.IBAExtension pExtension = Common.Utilities.GetBAExtension(Common.Utilities.GetApplicationObject()) as BAInterfaces.IBAExtension;
			BAInterfaces.IBA9Properties pProperties = pExtension as BAInterfaces.IBA9Properties;
			BAInterfaces.IBA9PropertySet pGlobalProperties = null;
			if (pProperties != null)
				pGlobalProperties = pProperties.GlobalProperties;

			try
			{
				string strCoeff = (string)pGlobalProperties.GetProperty("ReportResolutionCoeff");
				m_nCoeff = Int32.Parse(strCoeff, System.Globalization.CultureInfo.InvariantCulture);
				if (m_nCoeff <= 0)
					m_nCoeff = 1;
			}
			catch (System.FormatException)
			{
			}
			catch (System.OverflowException)
			{
			}
			catch (System.Exception)
			{
				m_nCoeff = 1;
			}
			try
			{
				string strLineWidth = (string)pGlobalProperties.GetProperty("ReportLineWidth");
				m_nLineWidth = Int32.Parse(strLineWidth, System.Globalization.CultureInfo.InvariantCulture);

			}
			catch (System.FormatException)
			{
			}
			catch (System.OverflowException)
			{
			}
			catch (System.Exception)
			{
				m_nLineWidth = 1;
			}
		}

		/// <summary>
		/// Keeps the control's current X axis position and replaces the other two. The values are
		/// stored only if both control calls succeed; any error is swallowed and leaves the earlier
		/// stored values.
		/// </summary>
		public void SetAxesPositions(double indexCenter, double prcCenter)
		{
			try
			{
				double xAxisPosition = 0.5;
				double y2AxisPosition = 0.5;
				double indexAxisPosition = 0.5;
				chartCtrl.GetAxesPositions(out xAxisPosition, out y2AxisPosition, out indexAxisPosition);
				chartCtrl.SetAxesPositions(xAxisPosition, indexCenter, prcCenter);
				m_Index = indexCenter;
				m_Percent = prcCenter;
			}
			catch (System.Exception){}
		}

		public void ExportChart(string metadataFile, string chartImageFile, int width, int height, ChartTypes type)
		{
			chartCtrl.ChartFile = metadataFile;
			chartCtrl.ChartType = type;
			chartCtrl.RefreshChart();
			// ResetAxes discards the axis positions, so centres stored by SetAxesPositions are
			// reapplied and the chart is refreshed again.
			chartCtrl.ResetAxes();
			if (m_Index >= 0.0 && m_Percent >= 0.0)
			{
				SetAxesPositions(m_Index, m_Percent);
			}
			chartCtrl.RefreshChart();

			int nWidth = m_nCoeff * width;
			int nHeight = m_nCoeff * height;
            int maxExportWidth = 3500;
            // The cap keeps the aspect ratio. With coefficient 2 and a 2000x1000 request, the size
            // is 4000x2000 with ratio 2, so it becomes 3500x1750. The height check that follows
            // handles tall images: 1000x5000 becomes 700x3500.
            if (nWidth > maxExportWidth)
			{
				double dRatio = (double)nWidth / (double)nHeight;
                nWidth = maxExportWidth;
                nHeight = (int)(nWidth / dRatio);				
			}
            if (nHeight > maxExportWidth)
			{
				double dRatio = (double)nWidth / (double)nHeight;
                nHeight = maxExportWidth;
                nWidth = (int)(nHeight * dRatio);
			}
			chartCtrl.ExportChartWithLineWidth(chartImageFile, nWidth, nHeight, ExportFormats.ExportPNG, m_nLineWidth);
		}

		/// <summary>
		/// Unlike the other overload, the axes come straight from the arguments with no reset, and
		/// the label and trend line preferences are applied.
		/// </summary>
		public void ExportChart(string metadataFile, string chartImageFile, int width, int height, ChartTypes type, 
					double y, double x2, double y2, Common.ChartPreferences preferences)
		{
			chartCtrl.ChartFile = metadataFile;
			chartCtrl.ChartType = type;
			chartCtrl.RefreshChart();

			chartCtrl.SetAxesPositions(y, x2, y2);
			
			chartCtrl.ShowID = preferences.ShowLabels;
			// Trend line visibility is set only when exactly four trend lines are configured,
			// matching the control's four-argument call. Otherwise the control keeps its current
			// visibility.
			if( preferences.TrendLinesCount == 4)
			{
				chartCtrl.SetVisibilityTrendLines(preferences.IsTrendLineShow(0), 
										preferences.IsTrendLineShow(1), 
										preferences.IsTrendLineShow(2), 
										preferences.IsTrendLineShow(3));
			}

			chartCtrl.RefreshChart();


			int nWidth = m_nCoeff * width;
			int nHeight = m_nCoeff * height;
			int maxExportWidth = 3500;
            if (nWidth > maxExportWidth)
			{
				double dRatio = (double)nWidth / (double)nHeight;
                nWidth = maxExportWidth;
                nHeight = (int)(nWidth / dRatio);				
			}
            if (nHeight > maxExportWidth)
			{
				double dRatio = (double)nWidth / (double)nHeight;
                nHeight = maxExportWidth;
                nWidth = (int)(nHeight * dRatio);
			}
            chartCtrl.ExportChartWithLineWidth(chartImageFile, nWidth, nHeight, ExportFormats.ExportPNG, m_nLineWidth);
		}

		/// <summary>
		/// Disposes the designer container only on an explicit dispose, then lets the base form
		/// release the hosted control.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChartHidedForm));
			this.chartCtrl = new AxBA9ChartLib.AxBA9ChartCtrl();
			((System.ComponentModel.ISupportInitialize)(this.chartCtrl)).BeginInit();
			this.SuspendLayout();
			// 
			// chartCtrl
			// 
			resources.ApplyResources(this.chartCtrl, "chartCtrl");
			this.chartCtrl.Name = "chartCtrl";
			this.chartCtrl.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("chartCtrl.OcxState")));
			// 
			// ChartHidedForm
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.chartCtrl);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ChartHidedForm";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.chartCtrl)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
