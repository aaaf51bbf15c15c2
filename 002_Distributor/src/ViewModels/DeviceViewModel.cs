/*
 * Backs the device view. Every job goes through the one IDeviceCommunication it was built with,
 * and each starts only after its file or folder dialog is confirmed. The two clone jobs report
 * through separate status texts, while the stock-file and level-file jobs share State and Progress
 * through ShowProgress. Every setter raises a change notice so bindings follow. The jobs are async
 * void, so the UI thread returns at once and callers cannot await them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Distributor.Communication;
using Distributor.Models;
using Microsoft.Win32;

namespace Distributor.ViewModels
{
    /// <summary>
    /// The claimed device's jobs: clone a PC folder onto it, and per VIN get the stock file or
    /// write level files.
    /// </summary>
    public class DeviceViewModel : PropertyChangedBase
    {
        private readonly IDeviceCommunication _Communication;
        private string _CloneStatus;
        private string _CloneStatus2;
        private string _State;
        private int _Progress;

        public DeviceViewModel(IDeviceCommunication communication, DeviceInfo deviceInfo)
        {
            this._Communication = communication;
            // The VINs are copied once here, so later changes to deviceInfo do not reach
            // VinFolders.
            this.VinFolders = deviceInfo.Vins.Select(vin => new VinFolder { Name = vin }).ToList();
        }

        public IEnumerable<VinFolder> VinFolders { get; private set; }

        public string CloneStatus
        {
            get { return _CloneStatus; }
            set
            {
                _CloneStatus = value;
                NotifyOfPropertyChange(() => CloneStatus);
            }
        }
        public string CloneStatus2
        {
            get { return _CloneStatus2; }
            set
            {
                _CloneStatus2 = value;
                NotifyOfPropertyChange(() => CloneStatus2);
            }
        }
        public string State
        {
            get { return _State; }
            set
            {
                _State = value;
                NotifyOfPropertyChange(() => State);
            }
        }
        public int Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }

        /// <summary>
        /// Both clone entries share one routine and differ only in which status text the progress
        /// goes to.
        /// </summary>
        public void CloneImage()
        {
            this.Clone(status => this.CloneStatus = status);
        }

        public void CloneImage2()
        {
            this.Clone(status => this.CloneStatus2 = status);
        }

        private async void Clone(Action<string> showStatus)
        {
            // The using block spans the await, so the dialog is disposed only once cloning ends.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Counts every file and folder under the chosen folder and passes it as the
                    // total. For example, 2 files plus a subfolder holding 3 files gives 6.
                    var total = Directory.GetFileSystemEntries(dialog.SelectedPath, "*", SearchOption.AllDirectories).Length;
                    await this._Communication.CloneImage(dialog.SelectedPath, total, showStatus);
                }
            }
        }

        public async void GetStockFile(VinFolder vin)
        {
            var dialog = new SaveFileDialog { FileName = vin.Name, Filter = "HP Tuners file (*.epq)|*.epq|PEC file (*.pec)|*.pec" };
            // ShowDialog returns bool?, so only an explicit true goes on; cancelling gives false.
            if (dialog.ShowDialog() == true)
                await this._Communication.GetStockFile(vin.Name, dialog.FileName, this.ShowProgress);
        }

        public async void WriteLevels(VinFolder vin)
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "Level files (*.epq;*.pec)|*.epq;*.pec" };
            if (dialog.ShowDialog() == true)
            {
                // The picked files replace this VIN's level list before the write. Each keeps its
                // name, its full path and a link back to the VIN.
                vin.LevelFiles = dialog.FileNames.Select(file => new LevelFile { Name = Path.GetFileName(file), FullPath = file, Parent = vin }).ToList();
                await this._Communication.WriteLevels(vin.Name, vin.LevelFiles, this.ShowProgress);
            }
        }

        private void ShowProgress(string state, int percent)
        {
            this.State = state;
            this.Progress = percent;
        }
    }
}
