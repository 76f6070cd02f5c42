/*
 * Provides a command that marks one face of a corner template as its inner face, plus the plugin
 * class that starts shared services on load. The command clears earlier markers in the document
 * before tagging. A picked subface is copied into a new helper Brep carrying the tags, while a
 * picked whole object has its own attributes tagged. OnLoad logs its location, initializes
 * authentication and starts the persistent backend, and shows the workbench panel when the local
 * web server comes up. OnShutdown disposes these services.
 */
using System;
using System.IO;
using System.Reflection;
using ModelingCommands.Web;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace ModelingCommands
{
    public sealed class MarkCornerInnerFaceCommand : ExpiringCommandBase
    {
        private const string CornerInnerFaceTag = "CornerInnerFace";
        private const string LayerUserKey = "TargetLayer";
        private const string HelperUserKey = "CornerInnerFaceHelper";

        public override string EnglishName => "MarkCornerInnerFace";

        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
                return Result.Failure;

            using (var get = new GetObject())
            {
                get.SetCommandPrompt("选择角码模板中的内沿面（支持子面）");
                // Subobject selection lets the user pick a single face of a polysurface; Face()
                // below is non-null only in that case.
                get.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Brep | ObjectType.Surface;
                get.SubObjectSelect = true;
                get.EnablePreSelect(true, true);
                get.AcceptNothing(false);

                var selectionResult = get.Get();
                if (selectionResult == Rhino.Input.GetResult.Cancel)
                    return Result.Cancel;
                if (get.CommandResult() != Result.Success)
                    return get.CommandResult();

                var objRef = get.Object(0);
                if (objRef == null)
                    return Result.Failure;

                var rhObj = objRef.Object();
                if (rhObj == null)
                    return Result.Failure;

                // Clearing runs before the new tag is written, so the object tagged below is not
                // itself cleared; earlier helper surfaces are deleted here.
                ClearExistingMarkers(doc);

                var face = objRef.Face();
                if (face != null)
                {
                    // Enforce one-marker-per-template workflow:
                    // when user picks a subface, create one auxiliary surface carrying CornerInnerFace.
                    var faceBrep = face.DuplicateFace(false);
                    if (faceBrep == null || !faceBrep.IsValid)
                        return Result.Failure;

                    // The helper copy inherits the picked object's attributes before the tags
                    // overwrite its name and add the helper flag.
                    var attr = rhObj.Attributes.Duplicate();
                    TagAttributes(attr);
                    attr.SetUserString(HelperUserKey, "1");

                    if (Guid.Empty == doc.Objects.AddBrep(faceBrep, attr))
                        return Result.Failure;

                    RhinoApp.WriteLine("已标记角码内沿面（子面辅助对象）。请保存模板文件。命令: {0}", EnglishName);
                }
                else
                {
                    var attr = rhObj.Attributes.Duplicate();
                    TagAttributes(attr);

                    // Quiet modify: here the whole object, not a face, becomes the marker.
                    if (!doc.Objects.ModifyAttributes(rhObj.Id, attr, true))
                        return Result.Failure;

                    RhinoApp.WriteLine("已标记角码内沿面（对象属性）。请保存模板文件。命令: {0}", EnglishName);
                }

                doc.Views.Redraw();
                return Result.Success;
            }
        }

        private static void TagAttributes(ObjectAttributes attr)
        {
            if (attr == null)
                return;

            // Three markers are written: the object name, a user string set to 1, and the layer
            // user key set to the tag name. ClearExistingMarkers treats any one of them as a
            // match.
            attr.Name = CornerInnerFaceTag;
            attr.SetUserString(CornerInnerFaceTag, "1");
            attr.SetUserString(LayerUserKey, CornerInnerFaceTag);
        }

        private static void ClearExistingMarkers(RhinoDoc doc)
        {
            if (doc == null)
                return;

            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject);
            if (objects == null)
                return;

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                var attr = obj.Attributes;
                if (attr == null)
                    continue;

                var objectName = attr.Name ?? string.Empty;
                var userTag = attr.GetUserString(CornerInnerFaceTag) ?? string.Empty;
                var targetLayer = attr.GetUserString(LayerUserKey) ?? string.Empty;

                var nameMatches = !string.IsNullOrWhiteSpace(objectName) && objectName.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase);
                // Any non-blank value under the tag key matches, not only 1, while the name and
                // layer key must equal the tag name ignoring case.
                var tagMatches = !string.IsNullOrWhiteSpace(userTag);
                var layerMatches = !string.IsNullOrWhiteSpace(targetLayer) && targetLayer.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase);

                if (!nameMatches && !tagMatches && !layerMatches)
                    continue;

                // 子面辅助对象：重新标记时删除，不保留未标记的面副本
                if (!string.IsNullOrWhiteSpace(attr.GetUserString(HelperUserKey)))
                {
                    doc.Objects.Delete(obj.Id, true);
                    continue;
                }

                // Non-tagged-helper markers are untagged, not deleted. The name is cleared and the
                // layer key removed only if they still equal the tag, so unrelated values survive.
                // The tag user string is removed in every case.
                var newAttr = attr.Duplicate();
                if (newAttr.Name != null && newAttr.Name.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase))
                    newAttr.Name = string.Empty;
                newAttr.DeleteUserString(CornerInnerFaceTag);

                var existingLayer = newAttr.GetUserString(LayerUserKey);
                if (!string.IsNullOrWhiteSpace(existingLayer) && existingLayer.Equals(CornerInnerFaceTag, StringComparison.OrdinalIgnoreCase))
                    newAttr.DeleteUserString(LayerUserKey);

                doc.Objects.ModifyAttributes(obj.Id, newAttr, true);
            }
        }
    }

    public class ModelingCommandsPlugin : PlugIn
    {
        private CommandWebServer? _webServer;
        private readonly PersistentBackendService _persistentBackendService = new PersistentBackendService();

        public ModelingCommandsPlugin()
        {
            // Static Instance is set at construction, which precedes OnLoad.
            Instance = this;
        }

        public static ModelingCommandsPlugin Instance { get; private set; } = null!;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // This base load code is what OnLoad returns; the steps below do not alter it.
            var result = base.OnLoad(ref errorMessage);

            // Path and version logging is best effort; any exception here is ignored so it cannot
            // stop loading.
            try
            {
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                var packageDir = Path.GetDirectoryName(assemblyPath) ?? string.Empty;
                var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
                RhinoApp.WriteLine($"[ModelingCommands] Loaded v{assemblyVersion} from: {assemblyPath}");
                RhinoApp.WriteLine($"[ModelingCommands] Package dir: {packageDir}");
            }
            catch
            {
            }

            PluginAuthManager.Initialize();
            EnsurePersistentBackend();

            // The panel is shown only when the web server reports a non-blank base URL.
            if (TryEnsureWebInterface(out var webUrl)) LorlariaWorkbenchPanelHost.TryShow(webUrl);

            TextDotDoubleClickManager.EnsureInitialized();

            return result;
        }

        protected override void OnShutdown()
        {
            // The double-click manager and web server are released before the backend is stopped,
            // and that stop may wait up to three seconds.
            TextDotDoubleClickManager.Dispose();
            _webServer?.Dispose();
            _webServer = null;
            _persistentBackendService.Dispose();
            base.OnShutdown();
        }

        internal void EnsurePersistentBackend()
        {
            try
            {
                _persistentBackendService.EnsureStarted();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"启动常驻后台服务失败: {ex.Message}");
            }
        }

        internal bool TryEnsureWebInterface(out string baseUrl)
        {
            baseUrl = string.Empty;

            try
            {
                // Repeating this is harmless when the backend is running, since EnsureStarted
                // returns early; OnLoad reaches it twice.
                EnsurePersistentBackend();

                // The server is created lazily on port 5155 and reused on later calls, while Start
                // is called each time.
                _webServer ??= new CommandWebServer(5155);
                _webServer.Start();
                baseUrl = _webServer.BaseUrl;
                return !string.IsNullOrWhiteSpace(baseUrl);
            }
            catch (Exception ex)
            {
                baseUrl = string.Empty;
                RhinoApp.WriteLine($"无法启动 Web UI: {ex.Message}");
                // On failure the server is disposed and cleared so the next call builds a fresh
                // one.
                _webServer?.Dispose();
                _webServer = null;
                return false;
            }
        }
    }
}
