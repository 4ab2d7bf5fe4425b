using System;
using System.Web ;
using System.Collections;

namespace EvnoLix.Impl
{
/// <summary>
/// A mapping table between cute commands and images index in the toolbar images
/// </summary>
public class ToolbarCommandMap
{
    public static int GetImageThemeIndex(string name)
    {
        if(name == null) throw new System.ArgumentNullException("name");
        
        name=name.ToLower();
        object o=mapping[name];
        if(o==null)return -1;
        return (int)o;
    }
    
    private static Hashtable mapping;
    static ToolbarCommandMap()
    {
        mapping=create();
    }

    private static Hashtable create()
    { 
        return new Hashtable(){{ "save", (int)0}, { "newdoc", (int)1}, { "print", (int)2}, { "bspreview", (int)3}, { "find", (int)4}, { "fit", (int)5}, { "restore", (int)6}, { "cleanup", (int)7}, { "spell", (int)8}, { "cut", (int)9}, { "copy", (int)10}, { "paste", (int)11}, { "pastetext", (int)12}, { "pasteword", (int)13}, { "pasteashtml", (int)14}, { "delete", (int)15}, { "undo", (int)16}, { "redo", (int)17}, { "insertpagebreak", (int)18}, { "insertdate", (int)19}, { "timer", (int)20}, { "specialchar", (int)21}, { "emotion", (int)22}, { "keyboard", (int)23}, { "box", (int)24}, { "layer", (int)25}, { "groupbox", (int)26}, { "image", (int)27}, { "eximage", (int)28}, { "flash", (int)29}, { "media", (int)30}, { "document", (int)31}, { "template", (int)32}, { "youtube", (int)33}, { "insrow_t", (int)34}, { "insrow_b", (int)35}, { "delrow", (int)36}, { "inscol_l", (int)37}, { "inscol_r", (int)38}, { "delcol", (int)39}, { "inscell", (int)40}, { "delcell", (int)41}, { "row", (int)42}, { "cell", (int)43}, { "mrgcell_r", (int)44}, { "mrgcell_b", (int)45}, { "spltcell_r", (int)46}, { "spltcell_b", (int)47}, { "break", (int)48}, { "paragraph", (int)49}, { "left_to_right", (int)50}, { "right_to_left", (int)51}, { "form", (int)52}, { "textarea", (int)53}, { "textbox", (int)54}, { "passwordfield", (int)55}, { "hiddenfield", (int)56}, { "listbox", (int)57}, { "dropdownbox", (int)58}, { "optionbutton", (int)59}, { "checkbox", (int)60}, { "imagebutton", (int)61}, { "submit", (int)62}, { "reset", (int)63}, { "pushbutton", (int)64}, { "page", (int)65}, { "bold", (int)66}, { "italic", (int)67}, { "under", (int)68}, { "left", (int)69}, { "center", (int)70}, { "right", (int)71}, { "justifyfull", (int)72}, { "justifynone", (int)73}, { "unformat", (int)74}, { "numlist", (int)75}, { "bullist", (int)76}, { "indent", (int)77}, { "outdent", (int)78}, { "superscript", (int)79}, { "subscript", (int)80}, { "strike", (int)81}, { "ucase", (int)82}, { "lcase", (int)83}, { "rule", (int)84}, { "link", (int)85}, { "unlink", (int)86}, { "anchor", (int)87}, { "imagemap", (int)88}, { "abspos", (int)89}, { "forward", (int)90}, { "backward", (int)91}, { "borders", (int)92}, { "selectall", (int)93}, { "selectnone", (int)94}, { "help", (int)95}};
    }
}
}
