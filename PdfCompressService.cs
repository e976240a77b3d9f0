using System;
using System.IO;
using System.Windows.Forms;

namespace CalsaNia
{
    public class PdfCompressService
    {
        /// <summary>
        /// 后端特供：通过操作系统级的 COM Automation 接口调用本机已安装的 Adobe Acrobat Pro API
        /// </summary>
        public bool CompressWithAcrobatPro(string inputPath, string outputPath)
        {
            CompressLogger.LogInfo("AcrobatPro", "开始通过 Acrobat COM 处理文件: " + inputPath);
            try
            {
                // 检查系统中是否安装了 Acrobat Pro (AcroExch.App 和 AcroExch.PDDoc 是官方注册的两个核心 COM 组件 ProgID)
                Type pdDocType = Type.GetTypeFromProgID("AcroExch.PDDoc");
                Type appType = Type.GetTypeFromProgID("AcroExch.App");

                // Type.GetTypeFromProgID returns null for an unregistered ProgID, so both must be
                // present before any instance is created.
                if (pdDocType == null || appType == null)
                {
                    CompressLogger.LogError("AcrobatPro", "未检测到已安装的 Acrobat Pro COM 注册组件 (AcroExch.PDDoc)", null);
                    return false;
                }

                // 创建 COM 实例
                dynamic app = Activator.CreateInstance(appType);
                dynamic pdfDoc = Activator.CreateInstance(pdDocType);

                if (pdfDoc == null)
                {
                    CompressLogger.LogError("AcrobatPro", "无法创建 AcroExch.PDDoc COM 实例", null);
                    return false;
                }

                // 打开原始 PDF 文档
                if (pdfDoc.Open(inputPath))
                {
                    // saveAs is reached through the document's JavaScript object; a null result
                    // means no save is attempted.
                    dynamic jsObj = pdfDoc.GetJSObject();
                    if (jsObj != null)
                    {
                        // 通过 saveAs 方法将文档写入目标输出路径
                        File.Delete(outputPath);
                        try { jsObj.saveAs(outputPath, "com.adobe.acrobat.pdf"); }
                        finally { pdfDoc.Close(); }

                        // saveAs can return without an exception even when nothing was written, so
                        // the output file's presence decides the result; a file left by an earlier
                        // run was deleted before the save.
                        bool success = File.Exists(outputPath);
                        if (success) CompressLogger.LogInfo("AcrobatPro", "Acrobat COM 处理成功，已生成文件: " + outputPath);
                        else CompressLogger.LogError("AcrobatPro", "Acrobat COM 未抛出异常，但目标文件未成功生成", null);
                        return success;
                    }
                    else
                    {
                        CompressLogger.LogError("AcrobatPro", "获取 Acrobat JSObject 失败", null);
                        pdfDoc.Close();
                    }
                }
                else
                {
                    CompressLogger.LogError("AcrobatPro", "无法打开 PDF 文件，可能已被占用或格式损坏: " + inputPath, null);
                }
            }
            catch (Exception ex)
            {
                CompressLogger.LogError("AcrobatPro", "Acrobat COM 执行过程抛出异常: " + ex.Message, ex);
            }
            // Every failure path, including caught exceptions, ends here; errors are logged and
            // never rethrown.
            return false;
        }
    }
}
