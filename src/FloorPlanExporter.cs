/*
 * Exports one view as a DWG into a temporary folder, writes floorPlan.xml beside it, and zips the
 * folder to the target path. The steps run in order: create the temp folder, check the folder and
 * the view, export the DWG, write the XML, then zip. The XML records the format version, project
 * title, view identity (level or 3D elevation) and the DWG file name. The DWG export options are
 * built lazily, cached across exports, and released through Dispose.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace RevLink
{
    public class FloorPlanExporter : RevlinkBase
    {
        /// <summary>
        /// Used as the XML declaration version, as the Version element text and in the start log
        /// line.
        /// </summary>
        private const string version = "1.0";
        private const string floorPlanXmlFileName = "floorPlan.xml";
        private DWGExportOptions defaultDwgExportOptions;

        protected override string LogID
        {
            get { return "FloorPlanExporter"; }
        }

        /// <summary>
        /// Built on first access and reused by every later export; after Dispose(true) clears the
        /// field, the next access builds a fresh instance.
        /// </summary>
        public DWGExportOptions DefaultDwgExportOptions
        {
            get
            {
                if (defaultDwgExportOptions == null)
                {
                    defaultDwgExportOptions = new Autodesk.Revit.DB.DWGExportOptions();
                    defaultDwgExportOptions.ExportingAreas = false;
                    defaultDwgExportOptions.ExportOfSolids = SolidGeometry.Polymesh;
                    defaultDwgExportOptions.FileVersion = ACADVersion.R2018;
                    defaultDwgExportOptions.LineScaling = LineScaling.ModelSpace;
                    defaultDwgExportOptions.MergedViews = true;
                    defaultDwgExportOptions.PropOverrides = PropOverrideMode.ByEntity;
                    defaultDwgExportOptions.SharedCoords = false;
                    defaultDwgExportOptions.TargetUnit = ExportUnit.Millimeter;
                    defaultDwgExportOptions.Colors = ExportColorMode.TrueColorPerView;
                    defaultDwgExportOptions.LayerMapping = "ISO13567";
                }

                return defaultDwgExportOptions;
            }
        }

        /// <summary>
        /// Passes false, so the finalizer never touches the cached options object.
        /// </summary>
        ~FloorPlanExporter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns false if the temp folder can't be made or is empty, if the view is null, if the
        /// DWG export fails or if zipping fails; true only after a successful zip.
        /// </summary>
        public bool Export(string targetFilePath, View view)
        {
            Log(string.Format("Begin exporting floor plan version ({0})", version));
            var tempDirectory = string.Empty;

            if (!ZipUnzip.MakeTempFolder(targetFilePath, out tempDirectory))
            {
                LogError($"Unable to create temp folder at {targetFilePath}");
                return false;
            }

            if (String.IsNullOrEmpty(tempDirectory))
            {
                LogError("Trying to export empty directory");
                return false;
            }

            if (view == null)
            {
                LogError("Trying to export null view");
                return false;
            }

            var fpXmlFilename = floorPlanXmlFileName;
            var exportPath = tempDirectory;
            // Example: a view named "Level 1" gives "floorPlan-Level 1.dwg"; the same name is
            // written into the Dwg/Path element.
            var dwgFilename = $"floorPlan-{view.Name}.dwg";
            var fpXmlFilepath = Path.Combine(tempDirectory, fpXmlFilename);

            if (this.ExportView(exportPath, dwgFilename, view.Document, view.Id))
            {
                Log(string.Format("Export {0}\\{1} is successful", exportPath, dwgFilename));

                var xmlElement = GetFloorPlanXml(view, dwgFilename);
                var xml = new XDocument(new XDeclaration(version, "utf-8", null), xmlElement);

                // UTF8Encoding(false) writes the file without a byte order mark.
                using (var xmlWriter = new XmlTextWriter(fpXmlFilepath, new UTF8Encoding(false)))
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    xml.Save(xmlWriter);
                    Log(string.Format("Export {0} is successful", fpXmlFilepath));
                }
            }
            else
            {
                LogError($"Unable to export view {view.Name}");
                // On export failure the temp folder is deleted recursively before returning.
                Directory.Delete(tempDirectory, true);
                return false;
            }

            // Reached only after the DWG and XML were both written.
            var isZipped = ZipUnzip.Zip(tempDirectory, targetFilePath);

            if (isZipped == true)
            {
                Log("Done exporting");
                return isZipped;
            }

            LogError("Zip error while exporting");
            return isZipped;
        }

        private XElement GetFloorPlanXml(View view, string dwgFileName)
        {
            return new XElement("FloorPlan",
                GetVersionElement(),
                GetProjectElement(view.Document),
                GetViewElement(view),
                GetDwgElement(dwgFileName)
            );
        }

        private XElement GetVersionElement()
        {
            return new XElement("Version", version);
        }

        private XElement GetProjectElement(Document doc)
        {
            return new XElement("Project", new XElement("Title", doc.Title));
        }

        /// <summary>
        /// 3D views have no level, so they get LevelId 0, an Is3DView flag and an Elevation; other
        /// views read GenLevel directly and therefore need a generating level.
        /// </summary>
        private XElement GetViewElement(View view)
        {
            var id = view.Id.Value;

            if (view.ViewType == ViewType.ThreeD)
            {
                return new XElement("View",
                    new XElement("Id", id),
                    new XElement("Name", view.Name),
                    new XElement("LevelId", 0),
                    new XElement("Is3DView", true),
                    new XElement("Elevation", GetViewMinZ(view)));
            }
            else
            {
                return new XElement("View",
                    new XElement("Id", id),
                    new XElement("Name", view.Name),
                    new XElement("LevelId", view.GenLevel.Id.Value));
            }
        }

        /// <summary>
        /// Maps the section box's minimum corner through the box transform into model coordinates
        /// and returns its Z; views that aren't View3D give 0.
        /// </summary>
        private double GetViewMinZ(View view)
        {
            var view3d = view as View3D;

            if (view3d != null)
            {
                var bbx = view3d.GetSectionBox();
                var trans = bbx.Transform;
                var min = bbx.Min;

                return trans.OfPoint(min).Z;
            }

            return 0;
        }

        private XElement GetDwgElement(string dwgFileName)
        {
            return new XElement("Dwg",
                       new XElement("Path", dwgFileName));
        }

        /// <summary>
        /// Exports only the given view; any exception is logged and turned into false, otherwise
        /// the result of doc.Export is returned.
        /// </summary>
        private bool ExportView(string exportdir, string exportfile, Document doc, ElementId viewId)
        {
            // Export DWG file
            IList<ElementId> views = new List<ElementId> { viewId };
            var dwgExportOption = DefaultDwgExportOptions;

            bool isExported = false;
            try
            {
                isExported = doc.Export(exportdir, exportfile, views, dwgExportOption);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException e)
            {
                this.Log("ExportView() - Exception: " + e.ToString());
            }
            catch (Exception e)
            {
                this.Log("ExportView() - Exception: " + e.ToString());
            }
            return isExported;
        }

        /// <summary>
        /// Releases the cached options and stops the finalizer from running for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // The options are disposed only on an explicit Dispose and when they were ever built.
            if (disposing && defaultDwgExportOptions != null)
            {
                this.defaultDwgExportOptions.Dispose();
                this.defaultDwgExportOptions = null;
            }
        }

    }
}
