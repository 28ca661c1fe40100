using System;
using System.ComponentModel;

namespace Scout
{
    /// <summary>
    /// A CDF trace module in the module selection; a change of IsSelected shows in the bound check
    /// box.
    /// </summary>
    public class CdfModule : INotifyPropertyChanged
    {
        private bool isSelected;

        /// <summary>
        /// CdfModule
        /// </summary>
        /// <param name="isSelected">Whether the module is traced</param>
        /// <param name="moduleName">Name of the module</param>
        /// <param name="moduleGuid">GUID of the module's trace provider</param>
        public CdfModule(bool isSelected, string moduleName, Guid moduleGuid)
        {
            this.isSelected = isSelected;
            this.ModuleName = moduleName;
            this.ModuleGuid = moduleGuid;
        }

        /// <summary>
        /// PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ModuleName
        /// </summary>
        public string ModuleName { get; private set; }

        /// <summary>
        /// ModuleGuid
        /// </summary>
        public Guid ModuleGuid { get; private set; }

        /// <summary>
        /// IsSelected
        /// </summary>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }
    }

    /// <summary>
    /// A category of CDF trace modules in the module selection; a change of IsSelected shows in the
    /// bound check box.
    /// </summary>
    public class CdfCategory : INotifyPropertyChanged
    {
        private bool isSelected;

        /// <summary>
        /// CdfCategory
        /// </summary>
        /// <param name="isSelected">Whether the category is selected</param>
        /// <param name="categoryName">Name of the category</param>
        public CdfCategory(bool isSelected, string categoryName)
        {
            this.isSelected = isSelected;
            this.CategoryName = categoryName;
        }

        /// <summary>
        /// PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CategoryName
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// IsSelected
        /// </summary>
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                this.isSelected = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }
    }
}
