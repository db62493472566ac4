/*
 * Builds ArcGIS feature renderers for thematic maps: unique-value colors, graduated colors,
 * graduated point sizes, dot density and line thickness. It also copies a layer's features into a
 * new file geodatabase and prepares thematic-mapping geoprocessing functions from stored wizard
 * properties. The class-break builders share one path: a table histogram over the data field,
 * optionally normalized, is classified by GetClassifier, and the resulting break array drives
 * breaks, symbols, labels and low breaks. That array always has one more entry than there are
 * classes. Color ramps are looked up by name in a style gallery, taken from the map document when
 * there is one and from a server style file otherwise. The CreateFunctionGP builders walk each
 * function's parameters by name and fill them from explicit arguments first, then from the result
 * property set.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;

using BAInterfaces;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    public partial class ThematicMappingUtilities
    {
        /// <summary>
        /// Builds a unique-value renderer in two passes. The first pass scans every feature and
        /// adds one symbol per distinct string value read from fixedFieldName. The second pass
        /// colors those symbols from the named ramp. The renderer is keyed on fieldName, so the
        /// values read from fixedFieldName are the ones it will match in that field. Symbols come
        /// from CreateSymbol and SetSymbolColor, which also handle polygon and polyline layers.
        /// </summary>
        public static IFeatureRenderer CreatePointColorUniqueValueRenderer(object application,
            IFeatureLayer featureLayer, 
            string fieldAliasName,
            string fieldName,
            string colorScheme,
            string fixedFieldName)
        {
            IUniqueValueRenderer renderer = new UniqueValueRendererClass();
            // The default symbol is not touched by the ramp pass below; it is drawn for any value
            // that was not added during the scan.
            renderer.DefaultSymbol = CreateSymbol(featureLayer.FeatureClass.ShapeType);
            renderer.FieldCount = 1;
            renderer.set_Field(0, fieldName);
            renderer.UseDefaultSymbol = true;
                
            IQueryFilter queryFilter = new QueryFilterClass();
            // Only the field being read is fetched. The cursor is recycling (true), so each
            // feature object is valid only until the next NextFeature call, and its value is read
            // immediately.
            queryFilter.SubFields = fixedFieldName;
            IFeatureCursor cursor = featureLayer.FeatureClass.Search(queryFilter, true);

            //// add unique symbol for each value
            IFeature feature;
            while ((feature = cursor.NextFeature()) != null)
            {
                string val = GetFeatureStringValue(featureLayer, fixedFieldName, feature);
                // Each value is checked against the values already added, so it gets exactly one
                // entry; values A, B, A produce two entries, A then B, in first-seen order.
                if (!RendererContainsValue(renderer, val))
                {
                    ISymbol symb = CreateSymbol(featureLayer.FeatureClass.ShapeType);
                    renderer.AddValue(val, fieldName, symb);
                    // set_Symbol and set_Label are keyed by the value string, and the label is the
                    // raw value itself.
                    renderer.set_Symbol(val, symb);
                    renderer.set_Label(val, val);
                }
            }

            // Releases the COM cursor as soon as the scan ends instead of waiting for garbage
            // collection; IsComObject guards the ReleaseComObject call.
            if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);

            //// set color for each symbol
            ArrayList colors = GetColorCollectionByCRName(application, colorScheme, 
                renderer.ValueCount);
            // Cycles the ramp colors over the values: the inner foreach gives one color per value,
            // and the outer loop restarts the list if values remain. With 5 values and 3 colors,
            // the values would get colors 1, 2, 3, 1, 2. An empty color list, as returned for an
            // unknown ramp name, skips coloring entirely because of the colors.Count check.
            for (int i = 0; i < renderer.ValueCount && colors.Count > 0; )
            {
                foreach (IColor color in colors)
                {
                    string val = renderer.get_Value(i);
                    // Values read as empty strings are skipped but still use up a color slot,
                    // because i is incremented below either way.
                    if (val != "")
                    {
                        ISymbol symb = renderer.get_Symbol(val);
                        SetSymbolColor(symb, featureLayer.FeatureClass.ShapeType, color);
                        renderer.set_Symbol(val, symb);
                    }

                    ++i;
                    // Leaves the foreach once every value has been handled; the outer for
                    // condition then ends as well.
                    if (i >= renderer.ValueCount)
                    {
                        break;
                    }
                }
            }

            ((ILegendInfo)renderer).get_LegendGroup(0).Heading = fieldAliasName;
            // Records the ramp name on the renderer, and set_FieldType(0, true) marks field 0 as a
            // string field, matching how the values were added as text.
            renderer.ColorScheme = colorScheme;
            renderer.set_FieldType(0, true);
            return (IFeatureRenderer)renderer;
        }

        /// <summary>
        /// Graduated-color renderer: it classifies the values of fixedFieldName, optionally divided
        /// by fixedNormalizationFieldName, and colors each class from the named ramp. breaks holds
        /// the class count plus one, with the minimum first. For example, {0, 10, 25, 40} gives
        /// three classes: 0-10, 10-25 and 25-40. The histogram reads the fixed field names, while
        /// the renderer itself is set to fieldName and normalizationFieldName.
        /// </summary>
        public static IClassBreaksRenderer CreateClassBreaksRenderer(object application, 
            IFeatureLayer targetFeatureLayer, 
            string fieldNameAlias,
            string fieldName,
            string colorSchemeName,
            int breaksCount,
            int classificationScheme,
            string normalizationFieldName,
            string fixedFieldName,
            string fixedNormalizationFieldName,
            string labelFormat)
        {
            ITableHistogram pTableHistogram = new BasicTableHistogramClass() as ITableHistogram;

            pTableHistogram.Field = fixedFieldName;
            pTableHistogram.Table = targetFeatureLayer.FeatureClass as ITable;

            // Normalization is switched on only when a normalization field name is given; the
            // empty string means raw values are classified.
            if (fixedNormalizationFieldName != "")
            {
                ((IDataNormalization)pTableHistogram).NormalizationField = fixedNormalizationFieldName;
                ((IDataNormalization)pTableHistogram).NormalizationType = esriDataNormalization.esriNormalizeByField;
            }
                      
            // breaksCount is passed by ref, so GetClassifier may change it. The code below reads
            // the class count from the ClassBreaks array, not from breaksCount.
            IClassify classifier = GetClassifier(pTableHistogram as IBasicHistogram, classificationScheme, ref breaksCount);          
            double[] breaks = (double[])classifier.ClassBreaks;           
            IClassBreaksRenderer classBreaksRenderer = new ClassBreaksRenderer() as IClassBreaksRenderer;

            classBreaksRenderer.Field = fieldName;
            // BreakCount is the number of classes, one less than the array length, because the
            // array also carries the minimum.
            classBreaksRenderer.BreakCount = breaks.Length - 1;

            // Renderer normalization mirrors the histogram's: it is switched on by
            // fixedNormalizationFieldName being non-empty, but it is set to
            // normalizationFieldName.
            if (fixedNormalizationFieldName != "")
            {
                ((IDataNormalization)classBreaksRenderer).NormalizationField = normalizationFieldName;
                ((IDataNormalization)classBreaksRenderer).NormalizationType = esriDataNormalization.esriNormalizeByField;
            }
           
            // The renderer stores the minimum once and then each class's upper bound, so {0, 10,
            // 25, 40} sets breaks 10, 25 and 40 on classes 0, 1 and 2.
            classBreaksRenderer.MinimumBreak = breaks[0];
            for (int i = 0; i < breaks.Length - 1; i++)
            {
                classBreaksRenderer.set_Break(i, breaks[i + 1]);
            }
                        
            // Asks for breaks.Length colors, one more than there are classes, and the loop below
            // takes them in order. GetColorRampByName returns null when no ramp has this name or
            // the ramp cannot be built, so the .Colors access here needs a valid ramp name.
            IEnumColors colors = GetColorRampByName(application, colorSchemeName, breaks.Length).Colors;
            // Add symbol and label to class break renderer
            for (int i = 0; i < breaks.Length - 1; i++)
            {
                ISymbol symbol = CreateSymbol(targetFeatureLayer.FeatureClass.ShapeType);
                // colors.Next() advances one shared enumerator, so class i receives the i-th ramp
                // color.
                SetSymbolColor(symbol, targetFeatureLayer.FeatureClass.ShapeType, colors.Next());
                classBreaksRenderer.set_Symbol(i, symbol);
                // labelFormat is a composite format string applied to each bound; with "{0:0.0}"
                // and bounds 10 and 25, the label reads "10.0 - 25.0".
                string label = string.Format(labelFormat, breaks[i]) + " - " + string.Format(labelFormat, breaks[i + 1]);
                classBreaksRenderer.set_Label(i, label);
            }

            ((ILegendInfo)classBreaksRenderer).get_LegendGroup(0).Heading = fieldNameAlias;
            ((IClassBreaksUIProperties)classBreaksRenderer).ColorRamp = colorSchemeName;
           
            // Each class's low break is the previous upper bound, so the classes show as one
            // continuous range; ShowClassGaps is then switched off.
            for (int i = 0; i < (breaks.Length - 1); i++)
            {
                ((IClassBreaksUIProperties)classBreaksRenderer).set_LowBreak(i, breaks[i]);
            }
            
            ((IClassBreaksUIProperties)classBreaksRenderer).ShowClassGaps = false;
            
            return classBreaksRenderer;
        }

        /// <summary>
        /// Graduated-symbol renderer: it classifies sNewFieldName, optionally normalized by
        /// sNewNormalizationField, and gives each class a circle marker of pColor whose size grows
        /// with the class index. The histogram uses the sNew names, while the renderer uses
        /// sFieldName and sNormalizationField. Whether normalization applies is decided by
        /// sNormalizationField being non-empty. Returns null when the classifier yields no breaks.
        /// </summary>
        public static IFeatureRenderer CreatePointSizeRenderer(IFeatureLayer pFL,
                string sAliasName,
                string sFieldName,
                int nCount,
                IColor pColor,
                int pClassificationScheme,
                string sNormalizationField,
                string sNewFieldName,
                string sNewNormalizationField)
        {
            IFeatureClass pFC = pFL.FeatureClass;

            ITable pTable = pFC as ITable;

            ITableHistogram pTableHistogram = null;
            pTableHistogram = new BasicTableHistogramClass() as ITableHistogram;
            IBasicHistogram pBasicHistogram = pTableHistogram as IBasicHistogram;

            pTableHistogram.Field = sNewFieldName;
            pTableHistogram.Table = pTable;
            if (sNormalizationField != "")
            {
                IDataNormalization pDataNormalization = (IDataNormalization)pBasicHistogram;
                pDataNormalization.NormalizationField = sNewNormalizationField;
                pDataNormalization.NormalizationType = esriDataNormalization.esriNormalizeByField;
            }

            // GetClassifier may adjust nCount through ref; the class count below comes from the
            // ClassBreaks array, not from nCount.
            IClassify pClassify = GetClassifier(pBasicHistogram, pClassificationScheme, ref nCount);

            // classify the map
            int nClasses = ((double[])pClassify.ClassBreaks).Length;

            // nClasses is the length of the break array, so the class count is nClasses - 1. An
            // empty array means there is nothing to classify, and the caller gets null instead of
            // a renderer.
            if (nClasses == 0)
            {
                return null;
            }

            IClassBreaksRenderer pClassBrkRnd = new ClassBreaksRenderer() as IClassBreaksRenderer;

            pClassBrkRnd.Field = sFieldName;
            if (sNormalizationField != "")
            {
                // The normalization field is set here through NormField and again below through
                // IDataNormalization, both from sNormalizationField.
                pClassBrkRnd.NormField = sNormalizationField;
            }

            pClassBrkRnd.BreakCount = nClasses - 1;
            if (sNormalizationField != "")
            {
                IDataNormalization pDataNormalization = (IDataNormalization)pClassBrkRnd;
                pDataNormalization.NormalizationField = sNormalizationField;
                pDataNormalization.NormalizationType = esriDataNormalization.esriNormalizeByField;
            }           

            // A single marker object is used for every class. It starts as a 3-point circle in
            // pColor with no outline, and its Size is raised after each class is assigned.
            ISimpleMarkerSymbol pSimpleMarkerSymbol = new SimpleMarkerSymbol() as ISimpleMarkerSymbol;
            pSimpleMarkerSymbol.Style = esriSimpleMarkerStyle.esriSMSCircle;
            pSimpleMarkerSymbol.Size = 3;
            pSimpleMarkerSymbol.Outline = false;
            pSimpleMarkerSymbol.Color = pColor;

            bool isIntegerField;
            // Only SmallInteger and Integer count as integer fields here; Single, Double and all
            // other types leave isIntegerField false. For integer fields, each label's lower bound
            // is shown one above the previous break.
            esriFieldType pEsriFieldType = pFC.Fields.get_Field(pFC.FindField(sNewFieldName)).Type;
            if (pEsriFieldType == esriFieldType.esriFieldTypeSmallInteger || pEsriFieldType == esriFieldType.esriFieldTypeInteger)
            {
                isIntegerField = true;
            }
            else
            {
                isIntegerField = false;
            }

            //// Add class breaks
            pClassBrkRnd.MinimumBreak = ((double[])pClassify.ClassBreaks)[0];
            for (int i = 0; i < nClasses - 1; i++)
            {
                // set_Symbol receives the same marker object for every class; its Size is changed
                // further down the loop.
                pClassBrkRnd.set_Break(i, ((double[])pClassify.ClassBreaks)[i + 1]);
                pClassBrkRnd.set_Symbol(i, (ISymbol)pSimpleMarkerSymbol);

                //// Add labels
                double dMin = ((double[])pClassify.ClassBreaks)[i];
                double dMax = ((double[])pClassify.ClassBreaks)[i + 1];
                if (isIntegerField)
                {
                    dMin += 1;
                }

                // Label rule, with breaks 0, 5, 6, 10 on an integer field: class 0 gives dMin 1
                // and dMax 5, labelled "1 - 5". Class 1 gives dMin 6, equal to dMax, so the label
                // is just "6". Class 2 gives "7 - 10". When dMin is exactly one below dMax, as
                // with breaks 4 and 6 giving 5 and 6, both values are listed as "5, 6".
                if (dMin >= dMax)
                {
                    pClassBrkRnd.set_Label(i, dMax.ToString());
                }
                else if (dMin == dMax - 1)
                {
                    pClassBrkRnd.set_Label(i, dMin.ToString() + ", " + dMax.ToString());
                }
                else
                {
                    pClassBrkRnd.set_Label(i, dMin.ToString() + " - " + dMax.ToString());
                }

                // increase symbol size by 2 for the first classes and by 1 for others
                if (i<3)
                {
                    // The marker size steps 3, 5, 7, 9, then 10, 11 and onward: plus two after
                    // each of classes 0 to 2, and plus one after every later class.
                    pSimpleMarkerSymbol.Size += 2;
                }
                else
                {
                    pSimpleMarkerSymbol.Size += 1;
                }
            }

            // The legend heading shows the alias given by the caller. The low breaks and the gap
            // setting below follow the same rule as the graduated-color builder.
            ILegendInfo pLegendInfo = (ILegendInfo)pClassBrkRnd;
            pLegendInfo.get_LegendGroup(0).Heading = sAliasName;
            IClassBreaksUIProperties pClassBreaksUIProperties = (IClassBreaksUIProperties)pClassBrkRnd;
            for (int i = 0; i < nClasses - 1; i++)
            {
                pClassBreaksUIProperties.set_LowBreak(i, ((double[])pClassify.ClassBreaks)[i]);
            }
            pClassBreaksUIProperties.ShowClassGaps = false;

            return (IFeatureRenderer)pClassBrkRnd;
        }

        /// <summary>
        /// Dot-density renderer for one field: each dot stands for dotSize units of the field's
        /// value and is drawn as a 3-point circle in the given color on a transparent background.
        /// colorARGB goes through ChangeRedAndBlueColor before being assigned to IRgbColor.RGB.
        /// That property takes red in the low byte, while an ARGB integer keeps red in bits 16 to
        /// 23.
        /// </summary>
        public static IFeatureRenderer CreatePolygonDotDensityRenderer(IFeatureLayer symbolysedDataset,
            string fieldName, int colorARGB, double dotSize)
        {
            IRgbColor colorDefinition = new RgbColorClass();
            colorDefinition.RGB = ChangeRedAndBlueColor(colorARGB);

            //// set background color transparent
            IRgbColor colorBackground = new RgbColorClass();
            colorBackground.Transparency = (byte)0;

            //// create DotDensityRenderer
            IDotDensityRenderer dotDensityRenderer = new DotDensityRendererClass() as IDotDensityRenderer;
            ((IRendererFields)dotDensityRenderer).AddField(fieldName, fieldName);
            // The alias comes from the layer's field info when that lookup succeeds; any exception
            // falls back to the field's plain name. Both lookups find fieldName in the layer's
            // display feature class.
            try
            {
                ((IRendererFields)dotDensityRenderer).set_FieldAlias(0,
                    ((ITableFields)symbolysedDataset).get_FieldInfo(((IGeoFeatureLayer)symbolysedDataset)
                    .DisplayFeatureClass.FindField(fieldName)).Alias);
            }
            catch
            {
                ((IRendererFields)dotDensityRenderer).set_FieldAlias(0,
                    ((ITableFields)symbolysedDataset).get_Field(((IGeoFeatureLayer)symbolysedDataset)
                    .DisplayFeatureClass.FindField(fieldName)).Name);
            }

            //// create DotDensityFillSymbol
            IDotDensityFillSymbol dotDensityFillSymbol = new DotDensityFillSymbolClass() as IDotDensityFillSymbol;
            // The dot size is fixed at 3 points. The dotSize argument instead becomes DotValue
            // below, the amount each dot represents.
            dotDensityFillSymbol.DotSize = 3;
            dotDensityFillSymbol.Color = colorDefinition;
            dotDensityFillSymbol.BackgroundColor = colorBackground;

            //// create SimpleMarkerSymbol
            ISimpleMarkerSymbol simpleMarkerSymbol = new SimpleMarkerSymbolClass() as ISimpleMarkerSymbol;
            simpleMarkerSymbol.Style = esriSimpleMarkerStyle.esriSMSCircle;
            simpleMarkerSymbol.Size = 3;
            simpleMarkerSymbol.Color = colorDefinition;

            ((ISymbolArray)dotDensityFillSymbol).AddSymbol((ISymbol)simpleMarkerSymbol);
            dotDensityRenderer.DotDensitySymbol = dotDensityFillSymbol;

            dotDensityRenderer.MaintainSize = true;
            dotDensityRenderer.DotValue = dotSize;
            // The legend is built last, after the symbol and DotValue it describes are in place.
            dotDensityRenderer.CreateLegend();

            return (IFeatureRenderer)dotDensityRenderer;
        }

        /// <summary>
        /// Graduated line-width renderer. It follows the same classification path as the color
        /// builders, but every class uses the single given color, with a line width of its class
        /// position plus one. The histogram reads newFieldName and newNormalizationFieldName, while
        /// the renderer is set on fieldName and normalizationFieldName. Normalization applies only
        /// when normalizationFieldName is non-empty.
        /// </summary>
        public static IFeatureRenderer CreateClassBreaksRendererThickness(IFeatureLayer symbolizedLayer,
            string fieldNameAlias, string fieldName, int breaksCount, int classificationSchemeCode, 
            IColor color, string normalizationFieldName, string newFieldName, string newNormalizationFieldName)
        {
            ITableHistogram pTableHistogram = new BasicTableHistogramClass() as ITableHistogram;

            pTableHistogram.Field = newFieldName;
            pTableHistogram.Table = symbolizedLayer.FeatureClass as ITable;

            if (normalizationFieldName != "")
            {
                ((IDataNormalization)pTableHistogram).NormalizationField = newNormalizationFieldName;
                ((IDataNormalization)pTableHistogram).NormalizationType = esriDataNormalization.esriNormalizeByField;
            }

            IClassify classifier = GetClassifier(pTableHistogram as IBasicHistogram,
                classificationSchemeCode, ref breaksCount);
            // breaksCount may have been changed by GetClassifier; classBreaks.Length - 1 is the
            // class count actually used.
            double[] classBreaks = (double[])classifier.ClassBreaks;

            IClassBreaksRenderer classBreaksRenderer = new ClassBreaksRendererClass() as IClassBreaksRenderer;

            classBreaksRenderer.Field = fieldName;
            classBreaksRenderer.BreakCount = classBreaks.Length - 1;

            if (normalizationFieldName != "")
            {
                ((IDataNormalization)classBreaksRenderer).NormalizationField = normalizationFieldName;
                ((IDataNormalization)classBreaksRenderer).NormalizationType = esriDataNormalization.esriNormalizeByField;
            }

            classBreaksRenderer.MinimumBreak = classBreaks[0];
            for (int c = 0; c < classBreaks.Length - 1; c++)
            {
                classBreaksRenderer.set_Break(c, classBreaks[c + 1]);
            }

            // Labels use default double formatting rather than a format string, so bounds 0 and
            // 12.5 read "0 - 12.5".
            for (int c = 0; c < classBreaks.Length - 1; c++)
            {
                // Create symbol with width value = position in class breaks table + 1;     
                ISimpleLineSymbol lineSymbol = new SimpleLineSymbolClass();
                // Widths grow linearly: three classes get widths 1, 2 and 3.
                lineSymbol.Width = c + 1;
                lineSymbol.Color = color;
                classBreaksRenderer.set_Symbol(c, (ISymbol)lineSymbol);

                // set label					
                classBreaksRenderer.set_Label(c, classBreaks[c] + " - " + classBreaks[c + 1]);
            }

            ((ILegendInfo)classBreaksRenderer).get_LegendGroup(0).Heading = fieldNameAlias;
            // The low breaks repeat the previous upper bounds, so the classes display as a
            // continuous range.
            for (int c = 0; c < classBreaks.Length - 1; c++)
            {
                ((IClassBreaksUIProperties)classBreaksRenderer).set_LowBreak(c, classBreaks[c]);
            }
            ((IClassBreaksUIProperties)classBreaksRenderer).ShowClassGaps = false;

            return (IFeatureRenderer)classBreaksRenderer;
        }

        /// <summary>
        /// Overload without cancel tracking; it passes null for trackCancel.
        /// </summary>
        public static IDataset CreateSelectedFeaturesDataset(object application,
            IDataset symbolizedDataset, IFieldsEdit fields, out IFields fixedFields)
        {
            return CreateSelectedFeaturesDataset(application, symbolizedDataset, fields, null, out fixedFields);
        }

        /// <summary>
        /// Copies only the features currently selected in the layer, using its display selection
        /// set, into a new feature class with the requested fields. symbolizedDataset must also be
        /// an IDisplayTable and an IFeatureLayer for the casts here and in CreateFeaturesDataset.
        /// </summary>
        public static IDataset CreateSelectedFeaturesDataset(object application,
            IDataset symbolizedDataset, IFieldsEdit fields, ITrackCancel trackCancel,
            out IFields fixedFields)
        {
            return CreateFeaturesDataset(application, symbolizedDataset,
                ((IDisplayTable)symbolizedDataset).DisplaySelectionSet, //// selected features
                fields, trackCancel, out fixedFields);
        }
        
        /// <summary>
        /// Overload without cancel tracking; it passes null for trackCancel.
        /// </summary>
        public static IDataset CreateAllFeaturesDataset(object application,
            IDataset symbolizedDataset, IFieldsEdit fields, out IFields fixedFields)
        {
            return CreateAllFeaturesDataset(application, symbolizedDataset, fields, null, out fixedFields);
        }

        /// <summary>
        /// Copies every feature matching the study-area filter, not just the selection. The
        /// matching features are first selected from the display feature class as an ID-set
        /// selection kept in the default file-geodatabase scratch workspace. That selection is then
        /// handed to CreateFeaturesDataset.
        /// </summary>
        public static IDataset CreateAllFeaturesDataset(object application,
            IDataset symbolizedDataset, IFieldsEdit fields, ITrackCancel trackCancel,
            out IFields fixedFields)
        {
            IFeatureClass targetFeatureClass = ((IGeoFeatureLayer)symbolizedDataset).DisplayFeatureClass;
            IQueryFilter qf = Utilities.CreateSAGeometryFilter(targetFeatureClass);

            ////scratch workspace
            IScratchWorkspaceFactory scratchWorkspaceFactory = new FileGDBScratchWorkspaceFactory();
            // The scratch workspace is where the Select call below keeps its selection set.
            IWorkspace scratchWorkspace = scratchWorkspaceFactory.DefaultScratchWorkspace;

            return CreateFeaturesDataset(application, symbolizedDataset,
                ((IGeoFeatureLayer)symbolizedDataset).DisplayFeatureClass.Select(qf,
                    esriSelectionType.esriSelectionTypeIDSet, esriSelectionOption.esriSelectionOptionNormal,
                    scratchWorkspace),
                fields, trackCancel, out fixedFields);
        }
        
        /// <summary>
        /// Creates new feature dataset which contains features from symbolized dataset and 
        /// field values from targerFields.
        /// </summary>
        private static IDataset CreateFeaturesDataset(object application,
            IDataset symbolizedDataset, ISelectionSet selectionSet,
            IFieldsEdit fields, out IFields fixedFields)
        {
            // Overload that passes null for trackCancel.
            return CreateFeaturesDataset(application, symbolizedDataset, selectionSet, fields, null, out fixedFields);
        }

        /// <summary>
        /// Creates the target layer, then copies each feature of the selection: the geometry
        /// through ShapeCopy, and each editable field's value from the matching source field.
        /// fields and fixedFields are paired by index, so both must list the same fields in the
        /// same order. fixedFields holds the validated names, which can differ from the requested
        /// names.
        /// </summary>
        private static IDataset CreateFeaturesDataset(object application,
            IDataset symbolizedDataset, ISelectionSet selectionSet,
            IFieldsEdit fields, ITrackCancel trackCancel,
            out IFields fixedFields)
        {
            // create featureLayer
            IFeatureLayer resultFeatureLayer =
                CreateFeatureLayer(application, ((IFeatureLayer)symbolizedDataset).FeatureClass, fields,
                out fixedFields);
            
            // The insert cursor is buffered, and every row is written through the single reusable
            // featureBuffer.
            IFeatureCursor featureCursor = resultFeatureLayer.FeatureClass.Insert(true);
            IFeatureBuffer featureBuffer = resultFeatureLayer.FeatureClass.CreateFeatureBuffer();
           
            // set new values to features

            // indexes of fields
            int[] ordinalIndexes = new int[fixedFields.FieldCount];
            // These parallel arrays are indexed like fixedFields and hold the source position, the
            // target position and the target name of each field.
            int[] targetOrdinalIndexes = new int[fixedFields.FieldCount];
            // names of fields
            string[] tagetFieldNames = new string[fixedFields.FieldCount];

            // set ordinal indexes
            for (int i = 0; i < fixedFields.FieldCount; i++)
            {
                // Non-editable fields, such as an object ID, get -1 and are never written. A
                // requested field not found in the source also yields -1 and is skipped in the
                // copy loop.
                if (fixedFields.get_Field(i).Editable)
                {
                    // The source position is found by the requested name and the target position
                    // by the validated name, so a field renamed by validation still maps to its
                    // source.
                    ordinalIndexes[i] = 
                        ((IFeatureLayer)symbolizedDataset).FeatureClass.Fields.FindField(fields.get_Field(i).Name);
                    targetOrdinalIndexes[i] = resultFeatureLayer.FeatureClass.Fields.FindField(fixedFields.get_Field(i).Name);
                }
                else
                {
                    ordinalIndexes[i] = -1;
                    targetOrdinalIndexes[i] = -1;
                }
                
                tagetFieldNames[i] = fixedFields.get_Field(i).Name;
            }

            // The read filter is built over the result class with the target field names.
            IQueryFilter queryFilter = Utilities.CreateSAGeometryFilter(resultFeatureLayer.FeatureClass,
                tagetFieldNames);
        
            ICursor symbolizedCursor;
            // This is a recycling cursor over the selection set. Each feature is valid only until
            // the next NextFeature call, which is why values and geometry are taken inside the
            // loop.
            selectionSet.Search(queryFilter, true, out symbolizedCursor);
            IFeature symbolizedFeature;
            while ((symbolizedFeature = ((IFeatureCursor)symbolizedCursor).NextFeature()) != null)
            {
                for (int i = 0; i < fixedFields.FieldCount; i++)
                {
                    if (ordinalIndexes[i] >= 0)
                    {
                        featureBuffer.set_Value(targetOrdinalIndexes[i], symbolizedFeature.get_Value(ordinalIndexes[i]));
                    }
                }
                // ShapeCopy gives the buffer its own geometry rather than the recycled feature's
                // shape.
                featureBuffer.Shape = symbolizedFeature.ShapeCopy;
                featureCursor.InsertFeature(featureBuffer);

                ////progress
                ProgressorUtilities.DoStepWithCheckCancel(trackCancel);
            }
            ////release cursor
            if (System.Runtime.InteropServices.Marshal.IsComObject(symbolizedCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(symbolizedCursor);

            ////save data
            if (System.Runtime.InteropServices.Marshal.IsComObject(featureCursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(featureCursor);
            // The search cursor, insert cursor and buffer are all released once the loop ends,
            // before the result layer is returned.
            if (System.Runtime.InteropServices.Marshal.IsComObject(featureBuffer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(featureBuffer);

            return resultFeatureLayer as IDataset;
        }
                      
        /// <summary>
        /// Creates a file geodatabase with a unique name and, in it, an empty feature class with
        /// the validated fields plus the source's shape field. fixedFields receives the validated
        /// fields before the shape field is added, so it holds only the attribute fields in
        /// validated form.
        /// </summary>
        private static IFeatureLayer CreateFeatureLayer(object application,
            IFeatureClass symbolizeFeatureClass, IFieldsEdit fields, out IFields fixedFields)
        {
            string dataStore = string.Empty;
            IBAProject project = Utilities.GetActiveProject(application);
            if (project != null)
            {
                // With an active project, the store goes in the parent directory of a newly
                // created temporary subfolder; without a project, it goes in the folder named by
                // the TEMP environment variable.
                dataStore = Path.GetDirectoryName(Utilities.GetActiveProject(application).TemporaryFolder.CreateTemporarySubFolder());
            }
            else
            {
                dataStore = Environment.GetEnvironmentVariable("TEMP");
            }

            // prepare create empty feature class
            int index = 0;
            while (Directory.Exists(Path.Combine(dataStore, "ThematicMapping" + index + ".gdb"))) ++index;
            // Picks the first free index: if ThematicMapping0.gdb and ThematicMapping1.gdb exist,
            // the store becomes ThematicMapping2. The path is passed on without the .gdb extension
            // that the existence check looks for.
            dataStore = Path.Combine(dataStore, "ThematicMapping" + index);
            // base IFeatureLayer parameters
            IFeatureWorkspace featureWorkspace =
                DBUtilities.CreateWorkspace(dataStore, DBUtilities.WorkspaceType.FGDB) as IFeatureWorkspace;

            // check fields
            IFieldChecker fieldChecker = new FieldCheckerClass();
            fieldChecker.ValidateWorkspace = (IWorkspace)featureWorkspace;

            IEnumFieldError enumFieldError;
            IFields validatedFields;
            // FieldChecker checks the names against the new workspace's rules and returns a
            // corrected field collection in validatedFields; any problems are listed in
            // enumFieldError.
            fieldChecker.Validate(fields, out enumFieldError, out validatedFields);
            // The clone is taken here so the caller's fields stay free of the shape field appended
            // next.
            fixedFields = (IFields)((IClone)validatedFields).Clone();
            // shape have to be the last one
            ((IFieldsEdit)validatedFields).AddField(GetFeatureClassShapeField(symbolizeFeatureClass));
            // When validation reported errors, requested fields missing from the validated set are
            // appended as they were. This happens only if the field's name is under 10 characters
            // and is not the source shape field's name.
            if (enumFieldError != null)
            {
                for (int i = 0; i < fields.FieldCount; i++)
                {
                    string fieldName = fields.get_Field(i).Name;
                    int newFieldIndex = validatedFields.FindField(fieldName);

                    if (newFieldIndex == -1 &&
                        fieldName.Length < 10 &&
                        fieldName != symbolizeFeatureClass.ShapeFieldName)
                    {
                        ((IFieldsEdit)validatedFields).AddField(fields.get_Field(i));
                    }
                }
            }

            // The feature class name is derived from this path ending in temp.lyr, passed through
            // GetFixedLayerName.
            return CreateEmptyFeatureLayer(featureWorkspace, validatedFields,
                Path.Combine(dataStore, "temp.lyr"));
        }

        /// <summary>
        /// Wraps a newly created feature class in a new FeatureLayerClass; the out fields from
        /// CreateFeatureClass are not passed on.
        /// </summary>
        private static IFeatureLayer CreateEmptyFeatureLayer(IFeatureWorkspace featureWorkspace,
            IFields fields, string fileName)
        {
            IFields fixedFields;
            IFeatureLayer featureLayer = new FeatureLayerClass();
            featureLayer.FeatureClass = DBUtilities.CreateFeatureClass(featureWorkspace,
                GetFixedLayerName(fileName), fields, out fixedFields);

            return featureLayer;
        }

        /// <summary>
        /// Returns the analysis extent of the BA extension, or null when no extension is found for
        /// the application.
        /// </summary>
        private static IGeometry GetStudyAreaGeometry(object application)
        {
            IBAExtension ba3ConsoleExtension = (IBAExtension)Utilities.GetBAExtension(application);
            if (ba3ConsoleExtension == null)
            {
                return null;
            }

            return ba3ConsoleExtension.AnalysisExtent;
        }

        /// <summary>
        /// Builds the filter for reading inside the study area. With a study area, it is a spatial
        /// filter whose envelope must intersect the simplified, reprojected study-area geometry;
        /// without one, it is a plain query filter. SubFields lists the given fields separated by
        /// ", ", and with a study area the geometry field comes first. Fields A and B on geometry
        /// field Shape give "Shape,A, B".
        /// </summary>
        private static IQueryFilter CreateStudyAreaQueryFilter(object application,
            ISpatialReference targetSpatialReference, string geometryFieldName, IFields fields)
        {
            IGeometry studyAreaGeometry = GetStudyAreaGeometry(application);
            IQueryFilter queryFilter = null;

            if (studyAreaGeometry != null)
            {
                ISpatialFilter spatialFilter = new SpatialFilterClass();
                // Simplification runs before Project. SimplifyGeometry swallows its own
                // exceptions, so the geometry is projected whether or not it was simplified.
                SimplifyGeometry(studyAreaGeometry);
                studyAreaGeometry.Project(targetSpatialReference);

                spatialFilter.Geometry = studyAreaGeometry;
                spatialFilter.GeometryField = geometryFieldName;
                spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelEnvelopeIntersects;
                queryFilter = (IQueryFilter)spatialFilter;
            }
            else
            {
                queryFilter = new QueryFilterClass();
            }

            for (int i = 0; i < fields.FieldCount; i++)
            {
                if (i == 0)
                {
                    queryFilter.SubFields = fields.get_Field(i).Name;
                }
                else
                {
                    queryFilter.SubFields = queryFilter.SubFields + ", " + fields.get_Field(i).Name;
                }
            }

            if (studyAreaGeometry != null && queryFilter.SubFields != "")
            {
                queryFilter.SubFields = geometryFieldName + "," + queryFilter.SubFields;
            }

            return queryFilter;
        }
             
        /// <summary>
        /// Runs the name through FieldChecker.ValidateTableName and returns the corrected form it
        /// produces.
        /// </summary>
        private static string GetFixedLayerName(string layerName)
        {
            string fixedLayerName;
            IFieldChecker fieldChecker = new FieldCheckerClass();
            fieldChecker.ValidateTableName(layerName, out fixedLayerName);

            return fixedLayerName;
        }

        /// <summary>
        /// Returns the source class's own shape field, found by its ShapeFieldName.
        /// CreateFeatureLayer appends it so the new class gets the same geometry definition.
        /// </summary>
        private static IField GetFeatureClassShapeField(IFeatureClass featureClass)
        {
            return featureClass.Fields.get_Field(featureClass.Fields.FindField(featureClass.ShapeFieldName));
        }

        private static void SimplifyGeometry(IGeometry geometry)
        {
            // Setting IsKnownSimple to false makes Simplify do its work instead of relying on the
            // flag. Exceptions from Simplify are ignored, and the caller continues with the
            // geometry as it is.
            ITopologicalOperator2 topologicalOperator = (ITopologicalOperator2)geometry;
            try
            {
                topologicalOperator.IsKnownSimple = false;
                topologicalOperator.Simplify();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only for SmallInteger, Integer, Single and Double fields. Any other type,
        /// such as string or date, and a null layer give false.
        /// </summary>
        public static bool IsFieldNumeric(IFeatureLayer layer, string fieldName)
        {
            bool isNumeric = false;

            if (layer != null)
            {
                switch (layer.FeatureClass.Fields.get_Field(layer.FeatureClass.FindField(fieldName)).Type)
                {
                    case esriFieldType.esriFieldTypeSmallInteger:
                    case esriFieldType.esriFieldTypeInteger:
                    case esriFieldType.esriFieldTypeSingle:
                    case esriFieldType.esriFieldTypeDouble:
                        isNumeric = true;
                        break;
                }
            }

            return isNumeric;
        }

        /// <summary>
        /// Builds a UID from the type's full name, the form used as a ProgID for COM-visible .NET
        /// classes.
        /// </summary>
        public static UID CreateUID(Type type)
        {
            UID uid = new UIDClass();
            uid.Value = type.FullName;

            return uid;
        }

        /// <summary>
        /// Does nothing when Utilities.DesktopUtilities is null.
        /// </summary>
        public static void RefreshDocument(object document)
        {
            if (Utilities.DesktopUtilities != null)
            {
                Utilities.DesktopUtilities.RefreshDocument(document);
            }
        }

        /// <summary>
        /// Maps a classification display name to its integer code. Names are matched exactly,
        /// including case, and any other name gives 0, the same as "Natural Breaks".
        /// </summary>
        public static int GetClassificationSchemeCode(string classificationSchemeName)
        {
            int classificationSchemeCode = 0;

            switch (classificationSchemeName)
            {
                case "Natural Breaks":
                    classificationSchemeCode = 0;
                    break;
                case "Standard Deviation":
                    classificationSchemeCode = 1;
                    break;
                case "Equal Interval":
                    classificationSchemeCode = 2;
                    break;
                case "Quantile":
                    classificationSchemeCode = 3;
                    break;
            }

            return classificationSchemeCode;
        }

        /// <summary>
        /// Prefers the open map document's style gallery. Without a document or desktop utilities,
        /// it creates a server style gallery by ProgID and loads esri.serverstyle into it when no
        /// style file is loaded yet.
        /// </summary>
        private static IStyleGallery GetStyleGallery(object application)
        {
            IStyleGallery pStyleGallery = null;
            object mxDocumentObject = Utilities.GetMxDocumentObject(application);

            if (mxDocumentObject != null && Utilities.DesktopUtilities != null)
            {
                pStyleGallery = Utilities.DesktopUtilities.GetMxDocumentProperty(mxDocumentObject, "StyleGallery") as IStyleGallery;
            }
            else
            {
                Type typeObject = ComTypeFinder.FromProgID("esriDisplay.ServerStyleGallery");
                pStyleGallery = Activator.CreateInstance(typeObject) as IStyleGallery;
                IStyleGalleryStorage styleGalleryStorage = pStyleGallery as IStyleGalleryStorage;
                if (styleGalleryStorage.FileCount == 0)
                {
                    styleGalleryStorage.AddFile("esri.serverstyle");
                }
            }

            return pStyleGallery;
        }

        /// <summary>
        /// Returns the colors of the first ramp named colorRampName, built with breaksNumber colors
        /// but never fewer than 2; a request for 1 color yields 2. The list is empty when no ramp
        /// has that name or CreateRamp reports failure.
        /// </summary>
        public static ArrayList GetColorCollectionByCRName(object application, string colorRampName, int breaksNumber)
        {
            ArrayList arrayList = new ArrayList();
         
            IStyleGallery pStyleGallery = ThematicMappingUtilities.GetStyleGallery(application);         
            IEnumStyleGalleryItem pEnumStyleGalleryItem = pStyleGallery.get_Items("Color Ramps", "", "");
            pEnumStyleGalleryItem.Reset();
            IStyleGalleryItem pStyleGalItem;

            while ((pStyleGalItem = pEnumStyleGalleryItem.Next()) != null)
            {
                if (pStyleGalItem.Name == colorRampName)
                {
                    IColorRamp pColorRamp = (IColorRamp)pStyleGalItem.Item;
                    pColorRamp.Size = breaksNumber < 2 ? 2 : breaksNumber;
                    bool ok;
                    pColorRamp.CreateRamp(out ok);
                    if (!ok)
                    {
                        // On failure the search stops, and the empty list is returned.
                        break;
                    }
                    IEnumColors enumColors = pColorRamp.Colors;
                    IColor color;
                    while ((color = enumColors.Next()) != null)
                    {
                        arrayList.Add(color);
                    }
                    break;
                }
            }
            if (pEnumStyleGalleryItem != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(pEnumStyleGalleryItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnumStyleGalleryItem);
            }

            return arrayList;
        }

        /// <summary>
        /// Gets all collor ramps from esri.style
        /// </summary>
        /// <param name="application">Aplication as object</param>
        /// <returns>All color ramps names as an ArrayList of strings</returns>
        public static ArrayList GetStyleGaleryItems(object application)
        {
            ArrayList colorRampNames = new ArrayList();
            
            //// Get Color Ramps Names
            IStyleGallery pStyleGallery = GetStyleGallery(application);
            // A null gallery yields an empty list.
            if (pStyleGallery != null)
            {
                IEnumStyleGalleryItem pEnumStyleGalleryItem = pStyleGallery.get_Items("Color Ramps", "", "");
                pEnumStyleGalleryItem.Reset();
                IStyleGalleryItem pStyleGalItem;
                while ((pStyleGalItem = pEnumStyleGalleryItem.Next()) != null)
                {
                    colorRampNames.Add(pStyleGalItem.Name);
                    // Each gallery item is released as soon as its name has been copied into the
                    // list.
                    if (System.Runtime.InteropServices.Marshal.IsComObject(pStyleGalItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pStyleGalItem);
                }
                if (pEnumStyleGalleryItem != null)
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(pEnumStyleGalleryItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnumStyleGalleryItem);
                }
            }
            return colorRampNames;
        }

        // Change Blue and Red color in ARGB value
        public static int ChangeRedAndBlueColor(int colorARGB)
        {
            // Swaps the red and blue bytes and keeps green and alpha, so 0x00112233 becomes
            // 0x00332211.
            int Red = colorARGB & 0xff0000;
            int Green = colorARGB & 0x00ff00;
            int Blue = colorARGB & 0x0000ff;
            // The mask 0xff000000 is a uint literal, so the and is done in long. Casting back to
            // int restores the top byte, and a negative input keeps its alpha.
            int Alpha = (int)((long)colorARGB & 0xff000000);
            return (Red >> 16) + Green + (Blue << 16) + Alpha;
        }

        /// <summary>
        /// Checks the layer shapeType
        /// </summary>
        /// <param name="layer">FeatureLayer to be checked for: esriGeometryType.esriGeometryPolyline</param>
        /// <returns>Returns true if the layer has esriGeometryPolyline geometry, false for diferent geometry</returns>
        public static bool IsPointLayer(IFeatureLayer layer)
        {
            bool isPointlayer = false;
            if (layer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPolyline)
            {
                isPointlayer = true;
            }

            return isPointlayer;
        }       

        /// <summary>
        /// Creates default ISymbol for the specified esriGeometryType
        /// </summary>
        private static ISymbol CreateSymbol(esriGeometryType geometryType)
        {
            // Returns a size-4 circle marker for point and multipoint, a default fill for polygons
            // and a default line for polylines; any other geometry type gives null.
            ISymbol symbol = null;
            if (geometryType == esriGeometryType.esriGeometryPoint || geometryType == esriGeometryType.esriGeometryMultipoint)
            {
                symbol = (ISymbol)new SimpleMarkerSymbolClass();
                ((ISimpleMarkerSymbol)symbol).Style = esriSimpleMarkerStyle.esriSMSCircle;
                ((ISimpleMarkerSymbol)symbol).Size = 4;
            }
            else if (geometryType == esriGeometryType.esriGeometryPolygon)
            {
                symbol = (ISymbol)new SimpleFillSymbolClass();
            }
            else if (geometryType == esriGeometryType.esriGeometryPolyline)
            {
                symbol = (ISymbol)new SimpleLineSymbolClass();
            }
            return symbol;
        }

        /// <summary>
        /// Sets color for the specified ISymbol. Symbol type is taken from geometryType
        /// </summary>      
        private static void SetSymbolColor(ISymbol symbol, esriGeometryType geometryType, IColor color)
        {
            // The casts follow the same geometry-type grouping as CreateSymbol, so the symbol must
            // come from CreateSymbol with the same type. Other geometry types are left untouched.
            if (geometryType == esriGeometryType.esriGeometryPoint || geometryType == esriGeometryType.esriGeometryMultipoint)
            {
                ((ISimpleMarkerSymbol)symbol).Color = color;
            }
            else if (geometryType == esriGeometryType.esriGeometryPolygon)
            {
                ((ISimpleFillSymbol)symbol).Color = color;
            }
            else if (geometryType == esriGeometryType.esriGeometryPolyline)
            {
                ((ISimpleLineSymbol)symbol).Color = color;
            }
        }

        /// <summary>
        /// Checks if renderer contains values given in the function parameter
        /// </summary>
        /// <param name="renderer">Specific IRenderer</param>
        /// <param name="val">String value wich will be checked if the renderer already contains</param>
        /// <returns>Returns true if the renderer already contains the specified string, otherwise false</returns>
        private static bool RendererContainsValue(IUniqueValueRenderer renderer, string val)
        {
            bool contains = false;
            // A linear scan over the values added so far, using ordinal string equality.
            for (int c = 0; c < renderer.ValueCount; c++)
            {
                if (renderer.get_Value(c) == val)
                {
                    contains = true;
                    break;
                }
            }

            return contains;
        }

        /// <summary>
        /// Gets IRow field value as string for the specified fieldName in FeatureLayer
        /// </summary>
        /// <param name="layer">FeatureLayer as IFeatureLayer</param>
        /// <param name="fieldName">Name of the field to take value from</param>
        /// <param name="feature">Specified IRow on that value is taken</param>
        /// <returns>String value of the specified field in specific IRow of the FeatureLayer</returns>
        private static string GetFeatureStringValue(IFeatureLayer layer, string fieldName, IFeature feature)
        {
            // The field index is looked up by name on every call, once per feature.
            int fieldIndex = layer.FeatureClass.Fields.FindField(fieldName);
            // The value is converted to string; a null value becomes an empty string.
            return Convert.ToString(feature.get_Value(fieldIndex));
        }

        /// <summary>
        /// Works like GetColorCollectionByCRName but returns the ramp itself, sized to exactly
        /// breaksNumber with no minimum of 2. Returns null when no ramp has that name or CreateRamp
        /// fails. Items that do not match are released as they are passed; the loop leaves before
        /// releasing the matched item, from which the returned ramp comes.
        /// </summary>
        private static IColorRamp GetColorRampByName(object application, string colorRampName, int breaksNumber)
        {
            IColorRamp colorRamp = null;

            //// Get stylegallery
            IStyleGallery pStyleGallery = GetStyleGallery(application);

            //// Search for Color Ramps tab with specified name
            IEnumStyleGalleryItem pEnumStyleGalleryItem = pStyleGallery.get_Items("Color Ramps", "", "");
            pEnumStyleGalleryItem.Reset();
            IStyleGalleryItem pStyleGalItem;
            while ((pStyleGalItem = pEnumStyleGalleryItem.Next()) != null)
            {
                if (pStyleGalItem.Name == colorRampName)
                {
                    IColorRamp pColorRamp = (IColorRamp)pStyleGalItem.Item;
                    pColorRamp.Size = breaksNumber;
                    bool ok;
                    pColorRamp.CreateRamp(out ok);
                    if (!ok)
                    {
                        break;
                    }
                    colorRamp = pColorRamp;
                    break;
                }
                if (System.Runtime.InteropServices.Marshal.IsComObject(pStyleGalItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pStyleGalItem);
            }
            if (pEnumStyleGalleryItem != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(pEnumStyleGalleryItem)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pEnumStyleGalleryItem);
            }

            return colorRamp;
        }

        public static IGPFunction CreateFunctionGPThematicMappingChart(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Overload with no color-scheme override, so the stored ThematicMappingColorScheme is
            // used.
            return CreateFunctionGPThematicMappingChart(resultProperties, wizardParams, out parameters, null);
        }

        /// <summary>
        /// Creates a chart function and walks its parameter list, filling each known parameter by
        /// name from resultProperties; parameters not named in the switch keep their defaults. A
        /// non-empty colorScheme argument overrides the stored color scheme, and
        /// UseSelectedFeatures is always set to false.
        /// </summary>
        public static IGPFunction CreateFunctionGPThematicMappingChart(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters, string colorScheme)
        {
            IGPFunction gpFunction = new GPThematicMappingChart();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;
                    case "ChartType":
                        string chartType = (string)resultProperties.GetProperty("ThematicMappingPointChartType");
                        gpParameterEdit.Value.SetAsText(chartType);
                        break;
                    case "ColorScheme":
                        // An explicit colorScheme wins, and the break inside the if skips the
                        // stored-property lookup.
                        if (colorScheme != null && colorScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(colorScheme);
                            break;
                        }
                        string colorSceme = (string)resultProperties.GetProperty("ThematicMappingColorScheme");
                        gpParameterEdit.Value.SetAsText(colorSceme);
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "SelectedFields":
                        IGPMultiValue gpMultiValue = (IGPMultiValue)paramsSupport.Name2Parameter(gpParameterEdit.Name)
                            .DataType.CreateValue(string.Empty);
                        
                        string selectedFields = (string)resultProperties.GetProperty("ThematicMappingSelectedFields");
                        // ThematicMappingSelectedFields is a ';'-separated list whose entries may
                        // carry extra parts after '|'; only the part before the first '|' becomes
                        // a field value. "F1|a;F2|b;" gives F1 and F2, and the empty entry after
                        // the last ';' is skipped.
                        string[] selectedFieldsStrings = selectedFields.Split(';');

                        foreach (string selectedFieldString in selectedFieldsStrings)
                        {
                            if (selectedFieldString != null && selectedFieldString != string.Empty)
                            {
                                string[] fieldNameSplit = selectedFieldString.Split('|');
                                IGPValue gpValue = new FieldClass();
                                gpValue.SetAsText(fieldNameSplit[0]);
                                gpMultiValue.AddValue(gpValue);
                            }
                        }
                        // The filled multivalue is written back through paramsSupport under the
                        // parameter's name.
                        paramsSupport.PackGPValue((IGPValue)gpMultiValue, gpParameterEdit.Name);
                        break;
                }
            }

            return gpFunction;
        }

        public static IGPFunction CreateFunctionGPThematicMappingColorByNumericField(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Null overrides, so the color scheme, classification scheme and normalization field
            // all come from the stored properties.
            return CreateFunctionGPThematicMappingColorByNumericField(resultProperties, wizardParams, out parameters,
                null, null, null);
        }

        public static IGPFunction CreateFunctionGPThematicMappingColorByNumericField(IPropertySet resultProperties,
           IPropertySet wizardParams, out IArray parameters, string colorScheme, string classificationScheme,
            string normalField)
        {
            string normalizationField = normalField ??
                (string)resultProperties.GetProperty("ThematicMappingNormalizationField");

            if (normalizationField == null || normalizationField == "")
            {
                normalizationField = "<none>";
            }
            IGPFunction gpFunction = new GPThematicMappingColorByNumericField();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;
                    case "ClassificationSchemeParameterName":
                        if (classificationScheme != null && classificationScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(classificationScheme);
                            break;
                        }
                        string classificationSchm = (string)resultProperties.GetProperty("ThematicMappingClassificationScheme");
                        gpParameterEdit.Value.SetAsText(classificationSchm);
                        break;
                    case "ColorSchemeParameterName":
                        if (colorScheme != null && colorScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(colorScheme);
                            break;
                        }
                        string colSchm = (string)resultProperties.GetProperty("ThematicMappingColorScheme");
                        gpParameterEdit.Value.SetAsText(colSchm);
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "Field":
                        string numFields = (string)resultProperties.GetProperty("ThematicMappingPointColorField");
                        gpParameterEdit.Value.SetAsText(numFields);
                        break;
                    case "NameField":
                        // NameField carries the normalization field and is set only when one was
                        // chosen.
                        if (normalizationField != "<none>")
                        {
                            gpParameterEdit.Value.SetAsText(normalizationField);
                        }
                        break;
                }
            }

            return gpFunction;
        }

        public static IGPFunction CreateFunctionGPThematicMappingColorByNonNumericField(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Overload with no color-scheme override.
            return CreateFunctionGPThematicMappingColorByNonNumericField(resultProperties, wizardParams, out parameters,
                null);
        }

        /// <summary>
        /// Fills the unique-value color function's parameters, following the same override pattern.
        /// Unlike the numeric builder, Field is set through paramsSupport.SetFieldValue rather than
        /// as text.
        /// </summary>
        public static IGPFunction CreateFunctionGPThematicMappingColorByNonNumericField(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters, string colorScheme)
        {
            IGPFunction gpFunction = new GPThematicMappingColorByNonNumericField();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;

                    case "ColorSchemeParameterName":
                        if (colorScheme != null && colorScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(colorScheme);
                            break;
                        }
                        string cSchm = (string)resultProperties.GetProperty("ThematicMappingColorScheme");
                        gpParameterEdit.Value.SetAsText(cSchm);
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "Field":
                        string field = (string)resultProperties.GetProperty("ThematicMappingPointColorField");
                        paramsSupport.SetFieldValue(gpParameterEdit.Name, field);
                        break;
                }
            }

            return gpFunction;
        }

        public static IGPFunction CreateFunctionGPThematicMappingPointSize(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Passes 0 for the color, which the full overload treats as a request to use the
            // stored ThematicMappingColor.
            return CreateFunctionGPThematicMappingPointSize(resultProperties, wizardParams, out parameters,
                 0, null, null);
        }

        /// <summary>
        /// Fills the point-size function's parameters. colorARGB 0 means no override, so an ARGB
        /// value of exactly 0 always falls back to the stored color. The stored color is unboxed
        /// with (int) and so must be held as an int. The normalization field follows the same
        /// null-versus-empty rule as the numeric color builder.
        /// </summary>
        public static IGPFunction CreateFunctionGPThematicMappingPointSize(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters, int colorARGB, string classificationScheme, 
            string normalizationField)
        {
            string normalField = normalizationField ??
                (string)resultProperties.GetProperty("ThematicMappingNormalizationField");

            if (normalField == null || normalField == "")
            {
                normalField = "<none>";
            }

            IGPFunction gpFunction = new GPThematicMappingPointSize();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;

                    case "ClassificationSchemeParameterName":
                        if (classificationScheme != null && classificationScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(classificationScheme);
                            break;
                        }
                        string cSchm = (string)resultProperties.GetProperty("ThematicMappingClassificationScheme");
                        gpParameterEdit.Value.SetAsText(cSchm);
                        break;
                    case "ColorParameterName":
                        // The color is passed as the decimal text of the ARGB integer; opaque
                        // blue, 0xFF0000FF, becomes "-16776961".
                        if (colorARGB == 0)
                        {
                            int strColor = (int)resultProperties.GetProperty("ThematicMappingColor");
                            gpParameterEdit.Value.SetAsText(strColor.ToString());
                            break;
                        }
                        gpParameterEdit.Value.SetAsText(colorARGB.ToString());
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "Field":
                        string fieldName = (string)resultProperties.GetProperty("ThematicMappingPointSizeField");
                        gpParameterEdit.Value.SetAsText(fieldName);
                        break;
                    case "NameField":
                        if (normalField != "<none>")
                        {
                            gpParameterEdit.Value.SetAsText(normalField);
                        }
                        break;
                }
            }

            return gpFunction;
        }

        public static IGPFunction CreateFunctionGPThematicMappingPolygonDotDensity(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Passes 0 for the color, so the stored ThematicMappingColor is used.
            return CreateFunctionGPThematicMappingPolygonDotDensity(resultProperties, wizardParams, out parameters,
                0);
        }

        /// <summary>
        /// Fills the dot-density function's parameters. The dot value comes from
        /// ThematicMappingDotSize, which must be stored as a double for the (double) unboxing to
        /// succeed. The color follows the same zero-means-stored rule as the point-size builder.
        /// </summary>
        public static IGPFunction CreateFunctionGPThematicMappingPolygonDotDensity(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters, int colorARGB)
        {
            IGPFunction gpFunction = new GPThematicMappingPolygonDotDensity();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;
                    case "DotSizeParameterName":
                        // double.ToString uses the current culture, so the decimal separator in
                        // the text may be a comma.
                        double str = (double)(resultProperties.GetProperty("ThematicMappingDotSize"));
                        gpParameterEdit.Value.SetAsText(str.ToString());
                        break;
                    case "ColorParameterName":
                        if (colorARGB == 0)
                        {
                            int strColor = (int)resultProperties.GetProperty("ThematicMappingColor");
                            gpParameterEdit.Value.SetAsText(strColor.ToString());
                            break;
                        }
                        gpParameterEdit.Value.SetAsText(colorARGB.ToString());
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "Field":
                        string dotField = (string)resultProperties.GetProperty("ThematicMappingDotDensityField");
                        gpParameterEdit.Value.SetAsText(dotField);
                        break;
                }
            }

            return gpFunction;
        }

        public static IGPFunction CreateFunctionGPThematicMappingLineThickness(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters)
        {
            // Passes 0 for the color and null for both the scheme and the normalization field, so
            // all three come from the stored properties.
            return CreateFunctionGPThematicMappingLineThickness(resultProperties, wizardParams, out parameters,
                0, null, null);
        }

        /// <summary>
        /// Fills the line-thickness function's parameters with the same color, classification and
        /// normalization rules as the point-size builder. Field is read from the
        /// ThematicMappingPointSizeField property, the same key the point-size builder uses.
        /// </summary>
        public static IGPFunction CreateFunctionGPThematicMappingLineThickness(IPropertySet resultProperties,
            IPropertySet wizardParams, out IArray parameters, int colorARGB, string classificationScheme,
            string normalizationField)
        {
            string normalField = normalizationField ??
                (string)resultProperties.GetProperty("ThematicMappingNormalizationField");

            if (normalField == null || normalField == "")
            {
                normalField = "<none>";
            }

            IGPFunction gpFunction = new GPThematicMappingLineThickness();

            parameters = gpFunction.ParameterInfo;
            BaseGPFunction.GPParametersSupport paramsSupport = ((BaseGPFunction)gpFunction).ParamsSupport;

            for (int i = 0; i < parameters.Count; i++)
            {
                IGPParameter gpParameterEdit = (IGPParameter)parameters.get_Element(i);

                switch (gpParameterEdit.Name)
                {
                    case "InputFeatureLayer":
                        IFeatureLayer featureLayer = (IFeatureLayer)resultProperties.GetProperty("ThematicMappingLayer");
                        GPFunctionUtilities.SetFeatureLayer(featureLayer,
                            gpParameterEdit);
                        break;
                    case "ClassificationSchemeParameterName":
                        if (classificationScheme != null && classificationScheme != string.Empty)
                        {
                            gpParameterEdit.Value.SetAsText(classificationScheme);
                            break;
                        }
                        string cSchm = (string)resultProperties.GetProperty("ThematicMappingClassificationScheme");
                        gpParameterEdit.Value.SetAsText(cSchm);
                        break;
                    case "ColorParameterName":
                        if (colorARGB == 0)
                        {
                            int strColor = (int)resultProperties.GetProperty("ThematicMappingColor");
                            gpParameterEdit.Value.SetAsText(strColor.ToString());
                            break;
                        }
                        gpParameterEdit.Value.SetAsText(colorARGB.ToString());
                        break;
                    case "UseSelectedFeatures":
                        paramsSupport.SetBoolValue(gpParameterEdit.Name, false);
                        break;
                    case "Field":
                        string fieldName = (string)resultProperties.GetProperty("ThematicMappingPointSizeField");
                        gpParameterEdit.Value.SetAsText(fieldName);
                        break;
                    case "NameField":
                        if (normalField != "<none>")
                        {
                            gpParameterEdit.Value.SetAsText(normalField);
                        }
                        break;                
                }
            }

            return gpFunction;
        }
    }
}
