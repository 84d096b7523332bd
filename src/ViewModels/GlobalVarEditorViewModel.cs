/*
 * Keeps an editable, ordered list of variable models for one scope. The constructor copies the
 * initial models into Items and numbers them, and the add, delete and move commands edit Items
 * directly. After each delete or move, Reindex rewrites every model's Index to its position, so
 * Index matches list order. Add appends with Index set to Items.Count instead. The Selected setter
 * re-queries the three selection-bound commands, so they are enabled only while an item is
 * selected.
 */
using System;
using System.Collections.ObjectModel;
using BelreTo.Communication.Models;

namespace BelreTo.ViewModels
{
    /// <summary>
    /// 全局变量表编辑的通用 VM(Local / Global 两张表共用同一逻辑,Scope 区分)。
    /// </summary>
    public class GlobalVarEditorViewModel : BindableBase
    {
        private GlobalVariableModel _selected;

        public VarScope Scope { get; }

        public System.Array VarTypes => GlobalVariableTypes.AllTypes;

        public GlobalVariableModel Selected
        {
            get => _selected;
            set
            {
                // SetProperty returns false when the value is unchanged, so the commands are
                // re-queried only on a real change. The null checks cover calls made before the
                // constructor has created the commands.
                if (SetProperty(ref _selected, value))
                {
                    DeleteCommand?.RaiseCanExecuteChanged();
                    MoveUpCommand?.RaiseCanExecuteChanged();
                    MoveDownCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasSelected => _selected != null;

        public Prism.Commands.DelegateCommand<string> AddCommand { get; }
        public Prism.Commands.DelegateCommand DeleteCommand { get; }
        public Prism.Commands.DelegateCommand MoveUpCommand { get; }
        public Prism.Commands.DelegateCommand MoveDownCommand { get; }

        public ObservableCollection<GlobalVariableModel> Items { get; } = new ObservableCollection<GlobalVariableModel>();

        public GlobalVarEditorViewModel(VarScope scope, System.Collections.Generic.IEnumerable<GlobalVariableModel> initial)
        {
            Scope = scope;
            if (initial != null)
                foreach (var v in initial) Items.Add(v);

            Reindex();

            AddCommand = new Prism.Commands.DelegateCommand<string>(Add);
            DeleteCommand = new Prism.Commands.DelegateCommand(Delete, () => HasSelected);
            MoveUpCommand = new Prism.Commands.DelegateCommand(MoveUp, () => HasSelected);
            MoveDownCommand = new Prism.Commands.DelegateCommand(MoveDown, () => HasSelected);
        }

        private void Add(string dataType)
        {
            if (string.IsNullOrEmpty(dataType)) return;
            // Appending at the end means Items.Count is the new item's position, so no Reindex is
            // needed; with three items, the new one gets Index 3.
            Items.Add(GlobalVariableModel.Create(dataType, Scope, Items.Count));
        }

        private void Delete()
        {
            if (_selected == null) return;
            Items.Remove(_selected);
            Selected = null;
            Reindex();
        }

        private void MoveUp()
        {
            if (_selected == null) return;
            int i = Items.IndexOf(_selected);
            // Index 0 is already the top, and -1 means the selected item is no longer in Items.
            if (i <= 0) return;
            Items.Move(i, i - 1);
            Reindex();
        }

        private void MoveDown()
        {
            if (_selected == null) return;
            int i = Items.IndexOf(_selected);
            if (i < 0 || i >= Items.Count - 1) return;
            Items.Move(i, i + 1);
            Reindex();
        }

        private void Reindex()
        {
            for (int i = 0; i < Items.Count; i++) Items[i].Index = i;
        }
    }
}
