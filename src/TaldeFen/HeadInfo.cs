/*
 * Title header fields, serialized as UTF-8 JSON by the HeadInfoEx extensions. NortaRixTitleFile
 * stores these bytes right after an 8-byte length and before the content, so the byte count
 * returned by ToBytes becomes the head length written to the file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System.IO;
using System.Text;
using VZUtils;

namespace TaldeFen
{
    /// <summary>
    /// 头信息
    /// </summary>
    public class HeadInfo
    {
        //编号
        public string no { set; get; }
        //字幕类型，如XAML或GT
        public TitleType titleType { set; get; }
        //字幕分组
        public string group { set; get; }
        //名称
        public string name { set; get; }
        //作者ID
        public string authorId { set; get; }
        //作者
        public string author { set; get; }
        //限定用户ID
        public string bindingUid { set; get; }
        //预留
        public string extraData { set; get; }

        public override string ToString()
        {
            return string.Format(@"读取信息如下：
编号:{0}
字幕类型:{1}
字幕所属分组:{2}
字幕名称:{3}
作者id:{4}
作者:{5}
绑定的用户id:{6}
预留:{7}
", no, titleType, group, name, authorId, author, bindingUid, extraData);
        }
    }

    /// <summary>
    /// 头加密信息
    /// </summary>
    static class HeadInfoEx
    {
        public static byte[] ToBytes(this HeadInfo headInfo)
        {
            string json = JsonConvert.SerializeObject(headInfo);
            return Encoding.UTF8.GetBytes(json);
        }

        /// <summary>
        /// Rewinds to 0 and decodes the whole stream as JSON, so the stream must be seekable and
        /// hold only the head bytes. Each call returns a new HeadInfo.
        /// </summary>
        public static HeadInfo ToHead(this Stream stream)
        {
            stream.Position = 0;
            byte[] buff = new byte[(int)stream.Length];
            stream.Read(buff, 0, buff.Length);
            string jsonStr = Encoding.UTF8.GetString(buff);
            return JsonConvert.DeserializeObject<HeadInfo>(jsonStr);
        }
    }
}
