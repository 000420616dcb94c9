/*
 * Backs the popup page that shows a tree and returns a parent and child selection. Init copies the
 * title, the asset-id flag, the root and the starting parent and child data from a
 * TreeViewInitData, and the view binds to these. On save, a copy of the current ParentChildData is
 * passed to the init data's OnResult callback before the base save completes.
 */
using System.Threading.Tasks;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.PageModels
{
    public class TreeViewPageModel : BasePopupPageModel
    {
        private TreeViewInitData _initData;
        private bool _showAssetId;
        private TreeViewRoot _root;
        private TreeViewData _parentChildData;

        public TreeViewPageModel(ILogService logService,
            IMessagingService messagingService, ITranslator translator)
            : base("TreeViewPageModel", logService, messagingService, translator)
        {
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            // Any other init object leaves every bound value and _initData unset.
            if (initData is TreeViewInitData treeViewInitData)
            {
                // The title is used as given, without translation.
                PageTitle = treeViewInitData.PageTitle;
                ShowAssetId = treeViewInitData.ShowAssetId;
                Root = treeViewInitData.Root;
                ParentChildData = treeViewInitData.Data;

                _initData = treeViewInitData;
            }
        }

        public bool ShowAssetId
        {
            get => _showAssetId;
            set
            {
                if (_showAssetId == value)
                {
                    return;
                }

                _showAssetId = value;
                RaisePropertyChanged(nameof(ShowAssetId));
            }
        }

        public TreeViewRoot Root
        {
            get => _root;
            set
            {
                // Equals uses the type's own equality, which is reference equality unless
                // TreeViewRoot overrides it; the same applies to ParentChildData below.
                if (Equals(_root, value))
                {
                    return;
                }

                _root = value;
                RaisePropertyChanged(nameof(Root));
            }
        }

        public TreeViewData ParentChildData
        {
            get => _parentChildData;
            set
            {
                if (Equals(_parentChildData, value))
                {
                    return;
                }

                _parentChildData = value;
                RaisePropertyChanged(nameof(ParentChildData));
            }
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            // Copies the four parent and child fields into a new object, so the callback does not
            // receive the instance bound to the view. This needs both ParentChildData and
            // _initData to be non-null; otherwise a NullReferenceException is thrown before the
            // base save runs.
            var parent = new TreeViewData
            {
                ParentId = this.ParentChildData.ParentId,
                ParentDescription = this.ParentChildData.ParentDescription,
                ChildId = this.ParentChildData.ChildId,
                ChildDescription = this.ParentChildData.ChildDescription
            };

            // Note: It may be appropriate to be in control of raising the Callback from the caller here instead of
            // relying on the client callback as it has the potential to be null (e.g. start page)
            _initData.OnResult(parent);
            await base.SaveAction(returnObject);
        }
    }
}
