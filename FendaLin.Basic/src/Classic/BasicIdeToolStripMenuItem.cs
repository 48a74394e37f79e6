/*
 * Turns a compact text menu definition into WinForms menu items and merges them into a host
 * MenuStrip. Merge has mergeMenu parse the definition recursively (getMenuItemDef, then
 * getSubMenuDef, then getMenuInfo) into a temporary strip, hides chosen top-level menus, and then
 * moves those menus into the host strip by MergeIndex. Fixup is run on a dropdown to refresh each
 * item's enabled and checked state, the MRU entries and the design-mode entry from a BasicIdeCtl.
 * Mouse-enter and paint both call checkSelectedChanged, which raises Selected2 once each time a
 * different item becomes selected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FendaLin.Basic.Classic
{
  public class BasicIdeToolStripMenuItem:ToolStripMenuItem
  {
    /// <summary>
    /// Each thread keeps its own last item that raised Selected2, so repeated paints of the same
    /// selected item raise nothing more.
    /// </summary>
    [ThreadStatic]
    private static BasicIdeToolStripMenuItem _selectedMenuItem;

    /// <summary>
    /// Set only by the private constructor; the public parameterless constructor leaves it at the
    /// enum default 0, which is FileNew.
    /// </summary>
    public readonly CommandConstants CmdId;

    private string _menuDescription;

    private string _fileName;

    /// <summary>
    /// For MRU items the file name is quoted after the description, so "Open" with file a.bas gives
    /// "Open 'a.bas'".
    /// </summary>
    public string Description
    {
      get
      {
        string desc = _menuDescription;
        if ( _fileName!=null && _fileName!="" )
        {
          desc += " '"+_fileName+"'";
        }
        return desc;
      }
    }

    private EventHandler _selectedChanged;

    /// <summary>
    /// Reads sFileName[0], so the name must be non-empty; Fixup calls this only after its
    /// IsNullOrEmpty check.
    /// </summary>
    internal void SetFileName(string sFileName, string sCaption)
    {
      // Use caption if filename starts with ? or *      
      if ( sFileName[0]=='?' || sFileName[0]=='*' )
      {
        _fileName = sCaption;
      }
      else
      {
        _fileName = sFileName;
      }
    }
    public event EventHandler Selected2
    {
      add
      {
        _selectedChanged += value;
      }
      remove
      {
        _selectedChanged -= value;
      }
    }

    public BasicIdeToolStripMenuItem()
    {
    }
    /// <summary>
    /// Only mergeMenu uses this constructor, passing MergeAction.Insert and order 0; top-level
    /// items get their MergeIndex afterwards.
    /// </summary>
    private BasicIdeToolStripMenuItem(
      MergeAction mergeAction, int mergeOrder, 
      BasicIdeMenuItemInfoStruct info, Bitmap bitmap, int scale4, EventHandler onClick, 
      EventHandler onPopup, EventHandler onSelect):
           base(info.text, null, onClick)
	  {
		  InitializeComponent();

      DropDownOpening += onPopup;
      Selected2 += onSelect;

      // A bitmapid of -1 means the item gets no image.
      if ( info.bitmapid!=-1 )
      {
        // The bitmap is a strip of 16-pixel images scaled by scale4/4; bitmapid 3 with scale4 6
        // gives x = 3*16*6/4 = 72 and width 16*6/4 = 24.
        Rectangle cropArea = new Rectangle(info.bitmapid*16*scale4/4,0,16*scale4/4,bitmap.Height);
        Image = bitmap.Clone(cropArea,bitmap.PixelFormat);
        // The top-left pixel of the whole strip is taken as the transparent color for every image
        // cut from it.
        Color crop = bitmap.GetPixel(0,0);
        ImageTransparentColor = crop;
      }

      MergeAction = mergeAction;
      MergeIndex = mergeOrder;

      CmdId = info.cmdid;
      _menuDescription = info.description;

      // The ShortcutKeys setter throws on a key combination it rejects, and the empty catch then
      // leaves the item without a shortcut. Ctrl+Space is never assigned.
      if ( info.shortcut!=(int)(Keys.Control|Keys.Space) )
      {
        try
        {
          ShortcutKeys = (Keys)info.shortcut;
        }
        catch{}
      }
    }
    /// <summary>
    /// Both this and OnPaint check selection, so an item is noticed whether it becomes selected
    /// under the mouse or only shows up on a repaint.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
      base.OnMouseEnter(e);
      checkSelectedChanged();
    }
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
       base.OnPaint( e );
       checkSelectedChanged();
    }
    protected virtual void OnSelected2(EventArgs e)
    {
      if ( _selectedChanged!=null )
      {
        _selectedChanged(this, e);
      }
    }
    private void checkSelectedChanged()
    {
      if ( Selected && this!=_selectedMenuItem )
      {
        _selectedMenuItem = this;
        OnSelected2(new System.EventArgs());
      }
    }
    /// <summary>
    /// Relies on the definition order: File must come first, and Sheet and Help must be the last
    /// two top-level menus.
    /// </summary>
    internal static void Merge(MenuStrip mainMenuStrip, string menudef, 
                                                            Bitmap bitmap, int scale4, EventHandler onClick, EventHandler onPopup, EventHandler onSelect, 
                                                            bool fileMenuVisible, bool helpMenuVisible, bool sheetMenuVisible, bool fileExitVisible)
    {
      MenuStrip idemenu = new MenuStrip();
      mergeMenu(idemenu, null, menudef, bitmap, scale4, onClick, onPopup, onSelect);

      ToolStripMenuItem file = idemenu.Items[0] as ToolStripMenuItem;
      file.Available = fileMenuVisible;

      ToolStripMenuItem sheet = idemenu.Items[idemenu.Items.Count-2] as ToolStripMenuItem;
      sheet.Available = sheetMenuVisible;

      ToolStripMenuItem help = idemenu.Items[idemenu.Items.Count-1] as ToolStripMenuItem;
      help.Available = helpMenuVisible;
     
      // The last two File entries are hidden together, so File's definition must end with a
      // separator and then Exit.
      if ( fileExitVisible==false )
      {
        // Hide File Exit and Separator Before It
        int n = file.DropDownItems.Count;
        file.DropDownItems[n-2].Available = false;   
        file.DropDownItems[n-1].Available = false;     
      }

      // The items are copied first because adding an item to mainMenuStrip removes it from
      // idemenu.Items, which would shift the indexes during the loop.
      ToolStripMenuItem[] idems = new ToolStripMenuItem[idemenu.Items.Count];
      for ( int idemit=0; idemit<idemenu.Items.Count; idemit++ )
      {
        idems[idemit] = idemenu.Items[idemit] as ToolStripMenuItem;
      }

      for ( int idemit=0; idemit<idems.Length; idemit++ )
      {
        ToolStripMenuItem newit = idems[idemit];
        if ( newit==null ) continue;

        for ( int mainit=0; mainit<mainMenuStrip.Items.Count; mainit++ )
        {
          ToolStripMenuItem curit = mainMenuStrip.Items[mainit] as ToolStripMenuItem;
          if ( curit==null ) continue;

          // The item is inserted at its own index among the IDE menus (idemit), not at mainit, the
          // position of the host item that has the larger MergeIndex.
          if ( curit.MergeIndex>newit.MergeIndex )
          {
            mainMenuStrip.Items.Insert(idemit, newit);
            newit = null;
            break;
          }
          else if ( curit.MergeIndex==newit.MergeIndex )
          {
            // On an equal MergeIndex, a host item set to Append, Insert or MatchOnly keeps newit,
            // so it is appended at the end. A host item set to Remove or Replace drops the IDE
            // menu.
            switch ( curit.MergeAction )
            {
              case MergeAction.Append:
              case MergeAction.Insert:
              case MergeAction.MatchOnly:
              {}
              break;
              default:  // Remove or Replace
              {
                newit = null;
              }
              break;
            }
            break;
          }
        }

        // When no host item has a larger MergeIndex, the menu goes to the end.
        if ( newit!=null )
        {
          mainMenuStrip.Items.Add(newit);
        }
      }
    }
    private static void mergeMenu(MenuStrip menuStrip, ToolStripMenuItem menuitem, 
                                                         string menudef, Bitmap bitmap, int scale4, EventHandler onClick, EventHandler onPopup, EventHandler onSelect)
    {
      // Top-level items get MergeIndex 0, 10, 20 and so on, in definition order. Submenu items
      // keep the constructor's 0.
      int mergeindex = 0;
      while ( String.IsNullOrEmpty(menudef)==false )
      {
        string defitem = getMenuItemDef(ref menudef);
        string defsub = getSubMenuDef(ref defitem);
        BasicIdeMenuItemInfoStruct info = getMenuInfo(defitem);

        ToolStripItem newit = null;
        // An item whose text is "-" becomes a separator.
        if ( info.text=="-" )
        {
          newit = new ToolStripSeparator();
        }
        else
        {
          newit = new BasicIdeToolStripMenuItem(MergeAction.Insert, 0, info, bitmap, scale4, onClick, onPopup, onSelect);
        }

        if ( menuitem==null )
        {
          newit.MergeIndex = mergeindex;
          menuStrip.Items.Add(newit);
          mergeindex+=10;
        }
        else
        {
          menuitem.DropDownItems.Add(newit);
        }

        if ( newit!=null && String.IsNullOrEmpty(defsub)==false )
        {
          mergeMenu(menuStrip, newit as BasicIdeToolStripMenuItem, defsub, bitmap, scale4, onClick, onPopup, onSelect);
        }
      }
    }
    /// <summary>
    /// The counter n tracks each item's position so the entry just before the MRU and design-mode
    /// items can be shown or hidden with them.
    /// </summary>
    internal static void Fixup(ToolStripMenuItem miParent, BasicIdeCtl basic)
    {
      int n = 0;
      foreach ( ToolStripItem item in miParent.DropDownItems )
      {
        {
          if ( item is BasicIdeToolStripMenuItem )
          {
            BasicIdeToolStripMenuItem mi = item as BasicIdeToolStripMenuItem;
            mi.Enabled = basic.IsMenuCommandEnabled(mi.CmdId);
            mi.Checked = basic.IsMenuCommandChecked(mi.CmdId);

            if ( mi.CmdId>=CommandConstants.FileMRU1 && mi.CmdId<=CommandConstants.FileMRU9 )
            {
              // FileMRU3 (79) gives 79 - 77 + 1 = 3, so it shows FileMRU[2] with the text "&3
              // caption".
              int mru = mi.CmdId-CommandConstants.FileMRU1+1;
              // Slots past FileMRULimit are hidden, and so are slots holding no file name.
              mi.Available = mru<=basic.FileMRULimit;
              if ( mi.Available )
              {
                string filename = basic.FileMRU[mru-1];
                mi.Available = String.IsNullOrEmpty(filename)==false;
                if ( mi.Available )
                {
                  string caption = basic.MacroCaption(filename);
                  mi.Text = "&"+mru.ToString()+" "+caption;
                  mi.SetFileName(filename, caption);
                }
              }

              // Hide separator before 1 Mru if no files listed
              if ( mru==1 )
              {
                // If the first MRU item sits at index 0, n-1 is -1 and the indexer throws.
                miParent.DropDownItems[n-1].Available = mi.Available;
              }
            }
            else if ( mi.CmdId==CommandConstants.MacroDesignMode )
            {
              // The design-mode item is shown or hidden together with the item before it.
              mi.Available = basic.DesignModeVisible;
              miParent.DropDownItems[n-1].Available = mi.Available;
            }
          }
        }
        n++;
      }
    }
    /// <summary>
    /// Scans to the first '|' at brace depth zero, so bars inside submenus do not split. For
    /// "A{B|C}|D" it returns "A{B|C}" and leaves menudef as "D".
    /// </summary>
    private static string getMenuItemDef(ref string menudef)
    {
      // Get individual menu definition
      int nCount = 0;
      int nCurrent = 0;
      int nLength = menudef.Length;
      while ( nCurrent<nLength && (nCount>0 || menudef[nCurrent]!='|') )
      {
        switch ( menudef[nCurrent] )
        {
        case '{':
          nCount++;
          break;
        case '}':
          nCount--;
          break;
        }
        nCurrent++;
      }

      string defitem = menudef.Substring(0, nCurrent);
      if ( nCurrent==menudef.Length )
      {
        menudef = "";
      }
      else
      {
        menudef = menudef.Substring(nCurrent+1);
      }

      return defitem;
    }
    /// <summary>
    /// Takes everything between the first '{' and the last '}'. For "A{B|C}" it returns "B|C" and
    /// cuts the item to "A"; an item without '{' returns "".
    /// </summary>
    private static string getSubMenuDef(ref string menuitemdef)
    {
      string subdef = "";
      int nFirst = menuitemdef.IndexOf('{');
      if ( nFirst>-1 )
      {
        int nLast = menuitemdef.LastIndexOf('}');
        subdef = menuitemdef.Substring(nFirst+1, nLast-nFirst-1);
        menuitemdef = menuitemdef.Substring(0, nFirst);
      }
      return subdef;
    }
    /// <summary>
    /// Expects "cmdid,shortcut[,bitmapid]:text[\tanything]\ndescription".
    /// "2,0,5:&amp;Save\tCtrl+S\nSave file" gives cmdid 2, shortcut 0, bitmapid 5, text "&amp;Save"
    /// and description "Save file". A missing ':' or a non-numeric field throws.
    /// </summary>
    private static BasicIdeMenuItemInfoStruct getMenuInfo(string menuitemdef)
    {
      BasicIdeMenuItemInfoStruct mii = new BasicIdeMenuItemInfoStruct();

      string[] split1 = menuitemdef.Split(new Char[] {':'}, 2);

      string[] split2 = split1[0].Split(new Char[] {','},3);
      mii.cmdid = (CommandConstants)Int16.Parse(split2[0], System.Globalization.CultureInfo.InvariantCulture);
      mii.shortcut = Int32.Parse(split2[1], System.Globalization.CultureInfo.InvariantCulture);
      if ( split2.Length>2 )
      {
        mii.bitmapid = Int32.Parse(split2[2], System.Globalization.CultureInfo.InvariantCulture);
      }

      // The split is limited to three parts, so anything after a second newline is not used.
      string[] split3 = split1[1].Split(new Char[] {'\n'},3);
      string[] split4 = split3[0].Split(new Char[] {'\t'},2);
      mii.text = split4[0];
      if ( split3.Length>1 )
      {
        mii.description = split3[1];
      }

      return mii;
    }
    #region Dispose

    /// <summary>
    /// Disposes the container that InitializeComponent creates, then the base item.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #endregion

	  private void InitializeComponent()
	  {
      this.components = new System.ComponentModel.Container();
    
	  }

    private System.ComponentModel.IContainer components;
  }
}
