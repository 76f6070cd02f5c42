/*
 * Rhino command AEASetting that loads the settings snapshot, lets the user edit it in
 * AeaSettingDialog and reports through RhinoApp whether the dialog saved: Cancel when not saved,
 * Failure with the message for any exception, including a settings file that will not load.
 */
using System;
using System.Globalization;
using Rhino;
using Rhino.Commands;

namespace ModelingCommands
{
    public sealed class AeaSettingCommand : Command
    {
        public override string EnglishName => "AEASetting";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var snapshot = AeaRemoteSettingsStore.LoadSnapshot();
                var dialog = new AeaSettingDialog(snapshot);
                dialog.ShowForDoc(doc);
                if (!dialog.Saved)
                {
                    RhinoApp.WriteLine("AEASetting: 未保存修改。");
                    return Result.Cancel;
                }

                // The count reported comes from AeaParameterCatalog, not from how many values
                // changed.
                RhinoApp.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "AEASetting: 已保存 {0} 项配置到 {1}",
                    AeaParameterCatalog.ConcreteParameterCount,
                    snapshot.FilePath));
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("AEASetting: 打开设置界面失败: " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
