/*
 * A WPF window where the user picks trace modules and categories. Each constructor first loads a
 * category/module map from the settings folder, then builds the category checklist and the module
 * checklist. The modules come either from the machine's trace-module XML or from a control file.
 * Checking a category sets every module that matches its mapped names. Continue writes each
 * module's and category's IsSelected back into the machine's XML, marks the selection as changed,
 * saves a copy to the temp folder and closes the window.
 */
using CommonControls;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Windows.Documents;
using System.Reflection;
using System.Linq;
using System.Globalization;
using Unity;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;

namespace Scout
{
	/// <summary>
	/// Interaction logic for CdfSelWindow.xaml
	/// </summary>

	//cat map Category Name, List of Module Names
	public sealed partial class CdfSelWindow : Window
	{
        /// <summary>
        /// Both lists are replaced as whole objects by the display methods. Each list box gets its
        /// DataContext only after the list is assigned, so its bindings pick up the new collection.
        /// </summary>
        public ObservableCollection<CdfCategory> CategoryList {get;set;}
        public ObservableCollection<CdfModule> ModuleList {get;set;}

        /// <summary>
        /// Category name to the module names read from the map's Category section. Its keys supply
        /// the category checklist and the lookup made by a category checkbox click.
        /// </summary>
        Dictionary<string, List<string>> dictcat2mod = null;
        /// <summary>
        /// Module name to its category names. Every list starts with "All Modules", and also has
        /// "All IMA" when the module name contains IMA in any case.
        /// </summary>
        Dictionary<string, List<string>> dictmod2cat = null;
        /// <summary>
        /// Only one of cdm and ctlfile is set, depending on the constructor. A null cdm makes
        /// DisplayCategoryList check every category.
        /// </summary>
        CXDataMachine cdm = null;
        string ctlfile = null;

        /// <summary>
        /// ReadMap must run before DisplayCategoryList, because that method iterates dictcat2mod.
        /// </summary>
        public CdfSelWindow(CXDataMachine cdm,string mapfile)
        {
        	Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            InitializeComponent();

            this.cdm = cdm;
            ReadMap();
            DisplayCategoryList();
            DisplayModuleList(this.cdm);
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// With no machine, every category and every module from the control file starts checked.
        /// </summary>
        public CdfSelWindow(string ctlfile, string mapfile)
        {
            InitializeComponent();

            this.ctlfile = ctlfile;
            ReadMap();
            DisplayCategoryList();
            DisplayModuleList(ctlfile);
        }

        /// <summary>
        /// Fills the category list with 20 checked placeholder entries, "category name 0" through
        /// "category name 19", and binds them to the category list box.
        /// </summary>
        public void CreateCategoryList()
        {
            CategoryList = new ObservableCollection<CdfCategory>();

            for (int i = 0; i < 20; i++)
            {
                String s = String.Format(CultureInfo.InvariantCulture, "category name {0}", i);
                CategoryList.Add(new CdfCategory(true, s));
            }
            Catlist.DataContext = this;
        }

        /// <summary>
        /// Reads the Selection attribute on the trace settings root. When it is "DEFAULT" in any
        /// case, or there is no machine (a window of a control file), every category starts
        /// checked. Otherwise each category takes the IsSelected value stored under
        /// Categories/Category with a matching Name, and one with no stored node starts unchecked.
        /// </summary>
        public void DisplayCategoryList()
        {
            XmlNode rootnode = cdm == null ? null : ((XmlDocument)cdm.CdfTraceModules.UnderlyingObject).DocumentElement;

            // A non-null root must carry a Selection attribute, because its Value is read without
            // a null check.
            Boolean isdefault = rootnode == null || rootnode.Attributes["Selection"].Value.ToUpper(CultureInfo.InvariantCulture) == "DEFAULT";
            CategoryList = new ObservableCollection<CdfCategory>();
            // One entry is added per map category, in dictionary order. The sort added below fixes
            // the order shown.
            foreach (KeyValuePair<string, List<string>> kvpa in dictcat2mod)
            {
                CategoryList.Add(new CdfCategory(isdefault, kvpa.Key));
            }

            //get values for the checkbox
            if (!isdefault)
            {
                XmlNode cnode;
                foreach (CdfCategory cda in CategoryList)
                {
                    try
                    {
                        // For the category All IMA this selects Categories/Category[@Name='All
                        // IMA'] below the root node.
                        cnode = rootnode.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "Categories/Category[@Name='{0}']", cda.CategoryName));
                        cda.IsSelected = cnode != null && cnode.Attributes["IsSelected"].Value.ToUpper(CultureInfo.InvariantCulture) == "TRUE";
                    }
                    catch (XPathException ex)
                    {
                        // A name with an apostrophe does not fit the quoted XPath literal.
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                    }
                }
            }
            this.Catlist.DataContext = this;
            // The list is shown in ascending CategoryName order, whatever order the map had.
            this.Catlist.Items.SortDescriptions.Add(new SortDescription("CategoryName", ListSortDirection.Ascending));
        }

        #region ReadMap
        /// <summary>
        /// Loads ModuleMap.xml from the settings folder. Category entries, each with a Name
        /// attribute, list module names as the inner text of their children. Module entries list
        /// category names the same way.
        /// </summary>
        public void ReadMap()
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            try
            {
                XmlDocument doc = new XmlDocument();
                string fname = Path.Combine(StaticTouch.DirSettings, "ModuleMap.xml");
                // A missing or malformed file throws from Load, which is not caught here, so the
                // dictionaries stay null.
                doc.Load(fname);

                dictcat2mod = new Dictionary<string, List<string>>();
                dictmod2cat = new Dictionary<string, List<string>>();

                foreach (XmlElement child in doc.DocumentElement.ChildNodes)
                {
                    if (child.Name == "Category")
                    {
                        foreach (XmlElement child1 in child.ChildNodes)
                        {
                            string catname = child1.Attributes["Name"].Value;
                            List<string> modlist = new List<string>();
                            foreach (XmlElement child2 in child1.ChildNodes)
                            {
                                modlist.Add(child2.InnerText);
                            }
                            // Add throws on a repeated category name, and only
                            // NullReferenceException is caught below.
                            dictcat2mod.Add(catname, modlist);
                        }


                    }
                    else if (child.Name == "Module")
                    {
                        // Counts the module entries seen, and is used only in the trace output.
                        int tmpCount = 0;
                        foreach (XmlElement child1 in child.ChildNodes)
                        {
                            String modname = child1.Attributes["Name"].Value;
                            List<string> catlist = new List<string>();
                            catlist.Add("All Modules");
                            // Matching is on substrings. For example, ImaSvc upper-cases to
                            // IMASVC, so its list becomes All Modules, All IMA, then its own
                            // categories.
                            if (modname.ToUpper(CultureInfo.InvariantCulture).Contains("IMA")) {
                                catlist.Add("All IMA");
                            }
                            foreach (XmlElement child2 in child1.ChildNodes)
                            {
                                string s = child2.InnerText;
                                catlist.Add(s);
                                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "tmpCount = {0}, modname= {1}, catname={2}", tmpCount, modname, s));
                            }

                            // A repeated module name merges its categories into the first list.
                            // That merged list then holds All Modules twice.
                            if (dictmod2cat.ContainsKey(modname))
                            {
                                dictmod2cat[modname].AddRange(catlist);
                            }
                            else
                            {
                                dictmod2cat.Add(modname, catlist);
                            }
                            ++tmpCount;
                        }
                    }
                }
            }
            catch (NullReferenceException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }
        #endregion

        /// <summary>
        /// displayModuleList - display the list of modules
        /// </summary>
        /// <param name="cdm">
        /// A <see cref="CXDataMachine"/> XML format for cdf trace selection.
        /// </param>
        public void DisplayModuleList(CXDataMachine cdm)
        {
            ReadModuleList(cdm.CdfTraceModules);
            this.ModList.DataContext = this;
        }

        public void DisplayModuleList(string ctlfile)
        {
            ReadModuleList(ctlfile);
            this.ModList.DataContext = this;
        }
        public void ReadModuleList(string ctlfile)
        {
            // An empty or null path falls back to xa.ctl, relative to the current directory. Each
            // line must be a GUID and a name separated by a single space after trimming. For
            // example, "<guid> NetTrace" adds a checked module named NetTrace. Only the word right
            // after the GUID becomes the name.
            using (StreamReader sr = new StreamReader(string.IsNullOrEmpty(ctlfile) ? "xa.ctl" : ctlfile))
            {
                ModuleList = new ObservableCollection<CdfModule>();
                string x = null;
                while ((x = sr.ReadLine()) != null)
                {
                    var xx = x.Trim().Split(' ');
                    ModuleList.Add(new CdfModule(true, xx[1], new Guid(xx[0])));
                }
            }
        }

        public void ReadModuleList(IXPathNavigable doc)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            try
            {
                ModuleList = new ObservableCollection<CdfModule>();
                // If CDFTraceModules/Modules is absent, SelectSingleNode returns null and the
                // NullReferenceException below leaves the list empty.
                XmlNode nodelist = (XmlNode)doc.CreateNavigator().SelectSingleNode("CDFTraceModules/Modules").UnderlyingObject;

                foreach (XmlNode node in nodelist.ChildNodes)
                {
                    string myname = node.Attributes["Name"].Value;
                    // A module counts as selected only when its IsSelected text is "true" in any
                    // case.
                    bool isselected = node.Attributes["IsSelected"].Value.ToUpper(CultureInfo.InvariantCulture) == "TRUE";
                    Guid guid = new Guid(node.Attributes["GUID"].Value.ToString(CultureInfo.InvariantCulture));

                    ModuleList.Add(new CdfModule(isselected, myname, guid));
                }
            }
            catch (NullReferenceException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Continue is enabled only while at least one module is checked, so an empty module list
        /// disables it. Before initialization the arguments are left unchanged.
        /// </summary>
        internal void OnCanContinue(object sender, CanExecuteRoutedEventArgs args)
        {
            if (IsInitialized)
            {
                bool ok = false;
                foreach (CdfModule mo in this.ModuleList)
                {
                    if (mo.IsSelected)
                    {
                        ok = true;
                        break;
                    }
                }
                args.CanExecute = ok;
                args.Handled = true;
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            if (VisualTreeHelper.GetChildrenCount(this) > 0)
            {
                // Walks four levels down the first-child chain of the window's visual tree. If the
                // element found is a Panel, it is painted with the shared vertical gradient.
                var panel = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(this, 0), 0), 0), 0) as Panel;
                if (panel != null)
                {
                    panel.Background = StaticTouch.GlobalMethods.GetBackgroundBrush("VerticalGradient") as LinearGradientBrush;
                }
            }
            base.OnContentRendered(e);
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Runs in three phases: it updates the module nodes, then updates or creates the category
        /// nodes, then marks and saves the document. Close runs whatever the failures.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            //save user selection to the temp folder as <machine>_cdf.xml;
            //update cdfTraceModules' selection to Changed;
            bool allmodsel = true;
            XmlNode cnode;
            foreach (CdfModule mod in ModuleList)
            {
                try
                {
                    cnode = (XmlNode)cdm.CdfTraceModules.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "CDFTraceModules/Modules/Module[@Name='{0}']", mod.ModuleName)).UnderlyingObject;
                    // bool.ToString writes True or False. The readers compare the upper-cased text
                    // with "TRUE", so the value reads back correctly.
                    cnode.Attributes["IsSelected"].Value = mod.IsSelected.ToString();
                    allmodsel &= mod.IsSelected;
                }
                catch (XmlException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (XPathException ex)
                {
                    // A name with an apostrophe does not fit the quoted XPath literal.
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (ArgumentNullException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
            }
            cdm.CdfTraceAllModulesSelected = allmodsel;

            // If the Categories node is missing, this is null. Appending a new category then
            // throws a NullReferenceException, which is caught per category.
            XmlNode catnodelist = cdm.CdfTraceModules.SelectSingleNode("CDFTraceModules/Categories").UnderlyingObject as XmlNode;
            foreach (CdfCategory cat in CategoryList)
            {
                try
                {
                    // A category already stored in the machine's XML is updated. A category from
                    // the map with no stored node gets a new Category element, so the next
                    // DisplayCategoryList finds it.
                    XPathNavigator xx = cdm.CdfTraceModules.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "CDFTraceModules/Categories/Category[@Name='{0}']", cat.CategoryName));
                    if (xx != null)
                    {
                        cnode = (XmlNode)xx.UnderlyingObject;
                        cnode.Attributes["IsSelected"].Value = cat.IsSelected.ToString();
                    }
                    else
                    {
                        cnode = ((XmlDocument)(cdm.CdfTraceModules.UnderlyingObject)).CreateElement("Category");
                        ((XmlElement)cnode).SetAttribute("Name", cat.CategoryName);
                        ((XmlElement)cnode).SetAttribute("IsSelected", cat.IsSelected.ToString());
                        catnodelist.AppendChild(cnode);
                    }
                }
                catch (XmlException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (XPathException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (ArgumentNullException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
            }

            try
            {
                XmlDocument xd = (XmlDocument)cdm.CdfTraceModules.UnderlyingObject;
                XmlElement root = xd.DocumentElement;
                // Changed makes the next DisplayCategoryList read each stored category value
                // instead of checking them all.
                root.SetAttribute("Selection", "Changed");

                // For a machine whose Text is SRV01, the file saved is SRV01_cdf.xml in the temp
                // folder.
                xd.Save(System.IO.Path.Combine(StaticTouch.DirTmp, cdm.Text + "_cdf.xml"));
            }
            catch (XmlException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (ArgumentNullException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            Close();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyper = (Hyperlink)sender;
            // The clicked hyperlink's Name decides the action. A name containing "select" in any
            // case checks every category and module, and any other name clears them all.
            bool isselectall = hyper.Name.ToUpper(CultureInfo.InvariantCulture).Contains("SELECT");

            foreach (CdfCategory cat in CategoryList)
            {
                cat.IsSelected = isselectall;
            }
            foreach (CdfModule mod in ModuleList)
            {
                mod.IsSelected = isselectall;
            }
        }

        private void Cat_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox =  (CheckBox) sender;
            // The checkbox content must be a TextBlock whose text is a dictcat2mod key. Otherwise
            // the cast or the dictionary lookup throws.
            string cat_name = ((TextBlock)checkbox.Content).Text;

            //dictcat2mod is a dictionary, with key equals to cat_name
            //each value item contains a list of modname
            List<string> modulelist = dictcat2mod[cat_name];
            foreach(string mod in modulelist)
            {
                // Only the first module whose name contains the mapped name is set. For example, a
                // mapped name Net sets NetTrace but not a later NetCore. Modules outside the
                // category are left as they are.
                var z = ModuleList.FirstOrDefault(x => x.ModuleName.Contains(mod));
                if (z == null)
                {
                    continue;
                };
                z.IsSelected = checkbox.IsChecked.Value;
            }
        }

        private void Cdfsel_window_Loaded (object sender, RoutedEventArgs e)
        {
            // Sizes the window from the module list box, which has to be loaded already so the
            // item widths are known.
            ListBoxItem myitem = VisualTreeHelpers.FindChild<ListBoxItem>(this.ModList);
            // With no module listed there is no item to measure, and the width stays as it is.
            if (myitem == null)
            {
                return;
            }
            UIElement parent = (UIElement)VisualTreeHelper.GetParent(myitem);
            int total = VisualTreeHelper.GetChildrenCount(parent);
            double size = myitem.ActualWidth;
            ListBoxItem tmp = null;
            // Stops at the first item whose width differs from the first item's. If every width is
            // equal, tmp ends as the last item.
            for (int i = 0; i < total; ++i)
            {
                tmp = (ListBoxItem)VisualTreeHelper.GetChild(parent, i);
                if (tmp.ActualWidth != size)
                {
                    break;
                }
            }

            Point x = myitem.TranslatePoint(new Point(0, 0), this);
            CheckBox checkbox = VisualTreeHelpers.FindChild<CheckBox> (myitem);
            // For example, an item offset of 20, item widths of 150 and 150, and a checkbox left
            // margin of 6 give 20 + 150 + 150 + 4 = 324. Width is then set to the same value.
            this.MinWidth = x.X + myitem.ActualWidth + tmp.ActualWidth + (checkbox.Margin.Left * 2 / 3);
            this.Width = this.MinWidth;
        }
    } // class
} // nameSpace
