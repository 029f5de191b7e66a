/*
 * Picks the ITitleSource for a NortaRixTitleFile, either from the title type stored in its head or
 * from a file extension. The extension overload also writes the matching TitleType back into the
 * head, and the file later uses that type to choose the extension of extracted titles.
 */
using System;
using System.IO;

namespace TaldeFen
{
    /// <summary>
    /// 工厂类
    /// </summary>
    static class TitleSourceFactory
    {
        /// <summary>
        /// 根据字幕加密器创建字幕源
        /// </summary>
        /// <param name="nortarixTitleFile"></param>
        /// <returns></returns>
        public static ITitleSource CreateTitleSource(NortaRixTitleFile nortarixTitleFile)
        {
            ITitleSource titleSource;

            // Reading HeadInfo decrypts the payload if it is not yet loaded. Any type other than
            // XAML yields a GT source.
            if (nortarixTitleFile.HeadInfo.titleType == TitleType.XAML)
            {
                titleSource = new XamlTitleSource(nortarixTitleFile);
            }
            else
            {
                titleSource = new GTTitleSource(nortarixTitleFile);
            }

            return titleSource;
        }

        //创建字幕源等
        public static ITitleSource CreateTitleSource(NortaRixTitleFile nortarixTitleFile, string path)
        {
            // The extension is compared lower-cased, so "A.XAML" counts as XAML. Anything other
            // than .xaml or .gtzip throws.
            string ext = Path.GetExtension(path).ToLower();
            ITitleSource titleSource;
            if (ext == ".xaml")
            {
                titleSource = new XamlTitleSource(nortarixTitleFile);
                // HeadInfo returns a new object on each read, so the changed type only takes
                // effect once it is assigned back. For a read file, that assignment first pulls
                // the content out under the old head length.
                HeadInfo info = nortarixTitleFile.HeadInfo;
                info.titleType = TitleType.XAML;
                nortarixTitleFile.HeadInfo = info;
            }
            else if (ext == ".gtzip")
            {
                titleSource = new GTTitleSource(nortarixTitleFile);
                HeadInfo info = nortarixTitleFile.HeadInfo;
                info.titleType = TitleType.GT;
                nortarixTitleFile.HeadInfo = info;
            }
            else
            {
                throw new Exception("不支持" + ext + "字幕文件");
            }


            return titleSource;
        }
    }
}
