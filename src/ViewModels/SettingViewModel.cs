using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Prism.Commands;
using BelreTo.Camera;
using BelreTo.Camera.Models;
using BelreTo.Feeder;
using BelreTo.Motion;
using BelreTo.Motion.Models;
using BelreTo.Robot;
using BelreTo.Robot.Models;
using BelreTo.Views;

namespace BelreTo.ViewModels
{
    /// <summary>设置页：相机、机器人、运动控制卡、供料器的列表与添加/搜索。</summary>
    public class SettingViewModel : BindableBase
    {
        public ObservableCollection<CameraInfo> Cameras { get; } = new ObservableCollection<CameraInfo>();
        public ObservableCollection<RobotInfo> Robots { get; } = new ObservableCollection<RobotInfo>();
        public ObservableCollection<MotionDeviceConfig> MotionCards { get; } = new ObservableCollection<MotionDeviceConfig>();
        public ObservableCollection<FeederInfo> Feeders { get; } = new ObservableCollection<FeederInfo>();

        private RobotInfo _selectedRobot;
        public RobotInfo SelectedRobot { get => _selectedRobot; set => SetProperty(ref _selectedRobot, value); }

        private FeederInfo _selectedFeeder;
        public FeederInfo SelectedFeeder { get => _selectedFeeder; set => SetProperty(ref _selectedFeeder, value); }

        public DelegateCommand SearchCameraCommand { get; }
        public DelegateCommand AddMotionCardCommand { get; }
        public DelegateCommand SearchFeederCommand { get; }
        public DelegateCommand AddRobotCommand { get; }

        public SettingViewModel()
        {
            SearchCameraCommand = new DelegateCommand(SearchCamera);
            AddMotionCardCommand = new DelegateCommand(AddMotionCard);
            SearchFeederCommand = new DelegateCommand(SearchFeeder);
            AddRobotCommand = new DelegateCommand(AddRobot);
        }

        /// <summary>界面稳定后加载（并在每次修改后刷新）各设备列表。</summary>
        public void DelayedLoad()
        {
            Reload(Cameras, CameraManager.Instance.GetAllCameraInfos());
            Reload(Robots, RobotManager.Instance.GetAllRobotInfos());
            Reload(MotionCards, MotionManager.Instance.Cards);
            Reload(Feeders, App.SystemConfig.Feeders);
        }

        private static void Reload<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> items)
        {
            target.Clear();
            foreach (var item in items ?? Enumerable.Empty<T>()) target.Add(item);
        }

        /// <summary>保存双击编辑后的机器人（下次使用时按新参数重连）。</summary>
        public void ApplyRobotEdit(RobotInfo robot)
        {
            RobotManager.Instance.UpdateRobot(robot);
            DelayedLoad();
        }

        /// <summary>用编辑后的副本替换选中的供料器并保存系统配置。</summary>
        public void ApplyFeederEdit(FeederInfo feeder)
        {
            var list = App.SystemConfig.Feeders;
            int i = list.IndexOf(SelectedFeeder);
            if (i >= 0) list[i] = feeder;
            App.SaveSystemConfig();
            DelayedLoad();
        }

        private void SearchCamera()
        {
            var win = new SearchDeviceWindow { Owner = Application.Current.MainWindow };
            if (win.ShowDialog() == true)
                CameraManager.Instance.AddCameras(win.SelectedDevices);
            DelayedLoad();
        }

        private void AddMotionCard()
        {
            var dlg = new AddMotionCardDialog(MotionManager.Instance) { Owner = Application.Current.MainWindow };
            if (dlg.ShowDialog() == true)
                MotionManager.Instance.Add(dlg.Result);
            DelayedLoad();
        }

        /// <summary>搜索供料器：回填到选中的供料器，未选中时新建一个。</summary>
        private void SearchFeeder()
        {
            var win = new SearchFeederWindow { Owner = Application.Current.MainWindow };
            if (win.ShowDialog() == true && win.SelectedResult != null)
            {
                var found = win.SelectedResult;
                if (SelectedFeeder != null)
                {
                    SelectedFeeder.IP = found.IP;
                    SelectedFeeder.Port = found.Port;
                }
                else
                {
                    App.SystemConfig.Feeders.Add(new FeederInfo
                    {
                        Name = $"供料器{App.SystemConfig.Feeders.Count + 1}",
                        IP = found.IP,
                        Port = found.Port,
                    });
                }
                App.SaveSystemConfig();
            }
            DelayedLoad();
        }

        /// <summary>新增机器人（默认首个品牌、本机地址），由用户双击编辑。</summary>
        private void AddRobot()
        {
            var manager = RobotManager.Instance;
            manager.AddRobot(new RobotInfo
            {
                Name = $"机器人{manager.GetAllRobotInfos().Count + 1}",
                Brand = manager.Brands.FirstOrDefault() ?? "",
                IP = "127.0.0.1",
            });
            DelayedLoad();
        }
    }
}
