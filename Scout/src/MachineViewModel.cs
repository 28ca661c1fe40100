/*
 * Builds the list of machines that the UI binds to, exposed as a WPF collection view. The farm
 * constructor turns each node in the farm's VMNodeListAll into a Machine and wraps the finished
 * list in its default view. The parameterless constructor fills the view with fixed rows instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Reflection;

namespace Scout
{
	public class MachineViewModel
	{
		private ICollectionView availableMachines;
		/// <summary>
		/// Refers to the same list instance that backs the view in the farm constructor.
		/// </summary>
		private List<Machine> machineList = null;

		public MachineViewModel(CXDataFarm cxf)
		{
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            List<Machine> tempmachineList = new List<Machine>();
            Machine machine;
            foreach (CXDataMachine cdm in cxf.VMNodeListAll)
            {
                machine = new Machine();
                machine.Fqdn = cdm.Text;
                machine.User = cdm.VM.VMUser;
                machine.MachineType = StaticTouch.GlobalMethods.GetVirtualMachineRole(cdm);
                machine.Action = string.Empty;
                machine.Cdm = cdm;
                tempmachineList.Add(machine);
            }

            machineList = tempmachineList;

			// GetDefaultView returns the one shared view for this list, so every binding to it
			// shares sorting, filtering and current item.
			AvailableMachines = CollectionViewSource.GetDefaultView(tempmachineList);

            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");  
		}

        /// <summary>
        /// Leaves machineList null and shows five fixed entries, four of them identical.
        /// </summary>
        public MachineViewModel()
        {
            List<Machine> tempmachineList = new List<Machine> {
                new Machine { Fqdn = "ddc0", User="duser", Action ="OK"}, 
                new Machine { Fqdn = "Jordan", User="Sample", Action ="OK"},
                new Machine { Fqdn = "Jordan", User="Sample", Action ="OK"}, 
                new Machine { Fqdn = "Jordan", User="Sample", Action ="OK"},
                new Machine { Fqdn = "Jordan", User="Sample", Action ="OK"}};

            AvailableMachines = CollectionViewSource.GetDefaultView(tempmachineList);
        }
		public ICollectionView AvailableMachines
		{
			get { return availableMachines; }
			// Private setter means only the constructors replace the view.
			private set { availableMachines = value; }
		}
	}
}
