/*
 * Bundles one DataRow with HTML and RTF string maps, an RTF flag and warning text.
 */
using System.Collections.Generic;using System.Data;
internal class ArticleContent{public DataRow Row;public bool NeedsRtf;public Dictionary<string,string>Html=new Dictionary<string,string>();public Dictionary<string,string>Rtf=new Dictionary<string,string>();public string Warning="";}
