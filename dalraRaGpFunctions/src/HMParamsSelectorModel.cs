/*
 * Holds whether Huff model parameters come from a calibrated model and that model's name. It
 * converts the pair to and from semicolon-separated text such as "True;ModelA" or "False".
 */
namespace dalraRa.GpFunctions
{
	using System;

	[System.Runtime.InteropServices.ComVisible(false)]
	public class HMParamsSelectorModel
	{
		bool m_useParamsFromCalibratedModel;
		string m_huffModel;

		public HMParamsSelectorModel()
		{}

		public HMParamsSelectorModel(bool useParamFromCHM, string CHM)
		{
			m_useParamsFromCalibratedModel = useParamFromCHM;
			m_huffModel = CHM;
		}

		public bool UseParamsFromCalibratedModel
		{
			get{return m_useParamsFromCalibratedModel;}
			set{m_useParamsFromCalibratedModel = value;}
		}

		public string CalibratedHuffModel
		{
			get{return m_huffModel;}
			set{m_huffModel = value;}
		}

		/// <summary>
		/// Only two-part text is parsed. "True;ModelA" sets both values, "False;x" clears the name,
		/// and "False" (one part) resets both.
		/// </summary>
		public void SetAsText(string text)
		{
			string[] parts = text.Split(new char[] {';'});
			if (parts.Length == 2)
			{
				try
				{
					// If the first part does not parse, the previous flag stays, and that old flag
					// then decides whether the name is kept or cleared.
					m_useParamsFromCalibratedModel = bool.Parse(parts[0]);
				}
				catch
				{}

				if (m_useParamsFromCalibratedModel)
					m_huffModel = parts[1];
				else
					m_huffModel = "";
			}
			else
			{
				m_useParamsFromCalibratedModel = false;
				m_huffModel = "";
			}
		}

		/// <summary>
		/// Dropping the name when the flag is false makes the output one part, so SetAsText reads
		/// it back as false and "".
		/// </summary>
		public string GetAsText()
		{
			if (!m_useParamsFromCalibratedModel)
				return bool.FalseString;

			return bool.TrueString + ";" + m_huffModel;
		}
	}
}
