/*
 * Backs a map popup whose title comes from its init data, and whose save first lets an open GIS
 * side bar run its own cancel handling. When no side bar is shown, saving goes straight to the
 * base save.
 */
using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Interfaces;
using DalvaNex.Client.Models;

namespace DalvaNex.Client.PageModels
{
    public class MapPageModel : BasePopupPageModel
    {
        MapPageInitialData _initData;

        public MapPageModel(ILogService logService,
            IMessagingService messagingService,
            ITranslator translator
        ) : base("MapPageModel", logService, messagingService, translator)
        {
            PageTitle = Translator.Translate("Map");
        }

        public override void Init(object initData)
        {
            base.Init(initData);

            if (initData is MapPageInitialData data)
            {
                _initData = data;
                // This replaces the translated default title, even with null if the init data
                // carries no title.
                PageTitle = _initData?.PageTitle;
            }
        }

        protected override async Task SaveAction(object returnObject = null)
        {
            if (MapBase.Instance.IsShowingGisSideBar)
            {
                // The base save runs inside the callback given to the side bar, so it happens only
                // when the side bar invokes that callback.
                await MapBase.Instance.ExecuteGISSideBarCancelActionAsync(async () =>
                {
                    await base.SaveAction(returnObject);
                });
            }
            else
            {
                await base.SaveAction(returnObject);
            }
        }
    }
}
