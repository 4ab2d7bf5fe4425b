/*
 * Maps toolbar command names to their index in the toolbar images. The table is built once by the
 * static constructor and only read afterwards.
 */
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
    /// <summary>
    /// Lower-cases the name first because every key is lower case. An unknown name gives -1, and
    /// null throws.
    /// </summary>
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
        // Each key is a lower-case command name and each value its image index; the indexes run
        // from 0 to 95 in listing order. A new command must be added here in lower case.
        return new Hashtable(){{ "save", 0}, { "newdoc", 1}, { "print", 2}, { "bspreview", 3}, { "find", 4}, { "fit", 5}, { "restore", 6}, { "cleanup", 7}, { "spell", 8}, { "cut", 9}, { "copy", 10}, { "paste", 11}, { "pastetext", 12}, { "pasteword", 13}, { "pasteashtml", 14}, { "delete", 15}, { "undo", 16}, { "redo", 17}, { "insertpagebreak", 18}, { "insertdate", 19}, { "timer", 20}, { "specialchar", 21}, { "emotion", 22}, { "keyboard", 23}, { "box", 24}, { "layer", 25}, { "groupbox", 26}, { "image", 27}, { "eximage", 28}, { "flash", 29}, { "media", 30}, { "document", 31}, { "template", 32}, { "youtube", 33}, { "insrow_t", 34}, { "insrow_b", 35}, { "delrow", 36}, { "inscol_l", 37}, { "inscol_r", 38}, { "delcol", 39}, { "inscell", 40}, { "delcell", 41}, { "row", 42}, { "cell", 43}, { "mrgcell_r", 44}, { "mrgcell_b", 45}, { "spltcell_r", 46}, { "spltcell_b", 47}, { "break", 48}, { "paragraph", 49}, { "left_to_right", 50}, { "right_to_left", 51}, { "form", 52}, { "textarea", 53}, { "textbox", 54}, { "passwordfield", 55}, { "hiddenfield", 56}, { "listbox", 57}, { "dropdownbox", 58}, { "optionbutton", 59}, { "checkbox", 60}, { "imagebutton", 61}, { "submit", 62}, { "reset", 63}, { "pushbutton", 64}, { "page", 65}, { "bold", 66}, { "italic", 67}, { "under", 68}, { "left", 69}, { "center", 70}, { "right", 71}, { "justifyfull", 72}, { "justifynone", 73}, { "unformat", 74}, { "numlist", 75}, { "bullist", 76}, { "indent", 77}, { "outdent", 78}, { "superscript", 79}, { "subscript", 80}, { "strike", 81}, { "ucase", 82}, { "lcase", 83}, { "rule", 84}, { "link", 85}, { "unlink", 86}, { "anchor", 87}, { "imagemap", 88}, { "abspos", 89}, { "forward", 90}, { "backward", 91}, { "borders", 92}, { "selectall", 93}, { "selectnone", 94}, { "help", 95}};
    }
}
}
