/*
 * Loads the objects of one of two .3dm templates kept in an EmbeddedResources folder beside the
 * plugin assembly and returns them as detached geometry and attribute pairs for a caller to add to
 * a document. LoadTemplate and LoadCornerTemplate both go through LoadTemplateFromFile, and only
 * the drawing template has its placeholder texts replaced from JiaGongTuNoteOptions. Each object's
 * layer is carried as a name in a "TargetLayer" user string instead of as an index. EnsureLayer
 * turns such a name into a layer index in a live document and creates the layer when it is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.FileIO;

using Layer = Rhino.DocObjects.Layer;
using ModelingCommands.Web;

namespace ModelingCommands
{
    internal static class TemplateLoader
    {
        private const string StandardDrawingFileName = "StandardDrawing.3dm";
        private const string StandardIndicesFileName = "StandardIndices.3dm";

        /// <summary>
        /// Placeholder texts are swapped for option values, and an option that is null or empty
        /// leaves the template text as it is.
        /// </summary>
        public static List<(GeometryBase Geo, ObjectAttributes Attr)> LoadTemplate(JiaGongTuNoteOptions options)
        {
            return LoadTemplateFromFile(StandardDrawingFileName, options, enableTextReplacement: true);
        }

        public static List<(GeometryBase Geo, ObjectAttributes Attr)> LoadCornerTemplate()
        {
            return LoadTemplateFromFile(StandardIndicesFileName, null, enableTextReplacement: false);
        }

        /// <summary>
        /// A missing file or a read failure is reported on the command line and yields an empty
        /// list, so callers get no exception for these cases and see the same result as for an
        /// empty template.
        /// </summary>
        private static List<(GeometryBase Geo, ObjectAttributes Attr)> LoadTemplateFromFile(
            string fileName, JiaGongTuNoteOptions? options, bool enableTextReplacement)
        {
            var list = new List<(GeometryBase Geo, ObjectAttributes Attr)>();
            
            var assemblyLocation = typeof(TemplateLoader).Assembly.Location;
            // If the assembly path gives no directory, the process's current directory is used as
            // the base instead.
            var assemblyDir = System.IO.Path.GetDirectoryName(assemblyLocation) ?? Environment.CurrentDirectory;
            var templatePath = System.IO.Path.Combine(assemblyDir, "EmbeddedResources", fileName);
            
            if (!File.Exists(templatePath))
            {
                RhinoApp.WriteLine("未找到模板 3DM: {0}", templatePath);
                return list;
            }

            File3dm file;
            try 
            { 
                file = File3dm.Read(templatePath); 
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("读取制图标准 3DM 失败: {0}", ex.Message);
                return list;
            }

            // 按顺序缓存图层
            var layers = new List<Layer>();
            
            // Layers are kept in AllLayers order so that an object's LayerIndex can be used as a
            // position in this list.
            foreach (var l in file.AllLayers)
            {
                layers.Add(l);
            }

            foreach (var obj in file.Objects)
            {
                var geo = obj.Geometry;
                if (geo == null) continue;
                
                // Geometry and attributes are duplicated because they belong to the File3dm, which
                // is disposed before the list is returned.
                var newGeo = geo.Duplicate();
                if (newGeo == null) continue;

                // Apply options to text if applicable
                if (enableTextReplacement && options != null)
                {
                    if (newGeo is AnnotationBase ab)
                    {
                        var text = ab.PlainText;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            string? replacement = null;
                            var trimmed = text.Trim();
                            
                            // Each text is compared after trimming, and the first matching branch
                            // wins. For example, " 350 " with LayoutStart3 = "400" becomes "@400",
                            // while "150" with an empty LayoutStart2 stays "150".
                            if (trimmed == "70" && !string.IsNullOrEmpty(options.LayoutStart1)) replacement = options.LayoutStart1;
                            else if (trimmed == "150" && !string.IsNullOrEmpty(options.LayoutStart2)) replacement = options.LayoutStart2;
                            else if ((trimmed == "350" || trimmed == "@350") && !string.IsNullOrEmpty(options.LayoutStart3)) replacement = "@" + options.LayoutStart3;
                            else if (trimmed == "20" && !string.IsNullOrEmpty(options.DetailFoldHeight)) replacement = options.DetailFoldHeight;
                            else if (trimmed == "30" && !string.IsNullOrEmpty(options.DetailCodeHeight)) replacement = options.DetailCodeHeight;

                            if (replacement != null)
                            {
                                ab.PlainText = replacement;
                            }
                        }
                    }
                    else if (newGeo is TextDot td)
                    {
                        // Dots get the same mapping as annotations, applied to their Text
                        // property.
                        var trimmed = td.Text.Trim();
                        string? replacement = null;
                        
                        if (trimmed == "70" && !string.IsNullOrEmpty(options.LayoutStart1)) replacement = options.LayoutStart1;
                        else if (trimmed == "150" && !string.IsNullOrEmpty(options.LayoutStart2)) replacement = options.LayoutStart2;
                        else if ((trimmed == "350" || trimmed == "@350") && !string.IsNullOrEmpty(options.LayoutStart3)) replacement = "@" + options.LayoutStart3;
                        else if (trimmed == "20" && !string.IsNullOrEmpty(options.DetailFoldHeight)) replacement = options.DetailFoldHeight;
                        else if (trimmed == "30" && !string.IsNullOrEmpty(options.DetailCodeHeight)) replacement = options.DetailCodeHeight;

                        if (replacement != null)
                        {
                            td.Text = replacement;
                        }
                    }
                }

                var attr = obj.Attributes.Duplicate();
                
                // 处理 LayerIndex
                if (attr.LayerIndex >= 0 && attr.LayerIndex < layers.Count)
                {
                    var layer = layers[attr.LayerIndex];
                    // A layer index from the template file means nothing in another document, so
                    // the layer name is stored and the index is set to -1. An index outside the
                    // cached list leaves the attributes unchanged.
                    attr.SetUserString("TargetLayer", layer.Name);
                    attr.LayerIndex = -1;
                }
                
                list.Add((newGeo, attr));
            }
            file.Dispose();
            return list;
        }

        public static int EnsureLayer(RhinoDoc doc, string name)
        {
            // A blank name selects no specific layer, so the document's current layer index is
            // returned.
            if (string.IsNullOrWhiteSpace(name))
            {
                return doc.Layers.CurrentLayerIndex;
            }

            // Deleted layers are ignored by this lookup, so a deleted layer with the same name is
            // not reused. When nothing matches, a new layer with that name is added and its index
            // is returned.
            var existingIndex = doc.Layers.Find(name, true);
            if (existingIndex >= 0)
            {
                return existingIndex;
            }

            var newLayer = new Layer { Name = name };
            return doc.Layers.Add(newLayer);
        }
    }
}
