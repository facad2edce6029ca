/*
 * Holds the main window's navigation state as observable properties generated by
 * ObservableProperty. NavigateTo maps a page tag to a title and a freshly constructed view. It
 * also stores the tag and filter so a caller can rebuild the same page later, as the settings page
 * does after a theme change. No view is cached, so navigating back to a page starts it anew.
 * Filtered pages append the filter's 标题后缀 to the title and pass the filter to the view's
 * constructor. Unknown tags fall back to the dashboard.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace CnPatentManager.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds the view object built by the latest NavigateTo call. It is replaced on every
    /// navigation, even to the same tag.
    /// </summary>
    [ObservableProperty] private object? currentPage;
    /// <summary>
    /// Keeps the tag exactly as passed, even an unknown one that was shown as the dashboard.
    /// </summary>
    [ObservableProperty] private string currentTag = "";
    /// <summary>
    /// Stored without a type check. Each case casts it to the filter type it expects.
    /// </summary>
    [ObservableProperty] private object? currentFilter;
    [ObservableProperty] private string currentPageTitle = "仪表板";
    [ObservableProperty] private ObservableCollection<NavNode> navTree = new();

    public MainViewModel()
    {
        // Navigating here means a page and title exist as soon as the view model is constructed.
        NavigateTo("Overview");
    }

    public void NavigateTo(string pageTag, object? filter = null)
    {
        // Tag and filter are recorded before the switch so they can be replayed into NavigateTo to
        // rebuild the current page.
        CurrentTag = pageTag;
        CurrentFilter = filter;
        switch (pageTag)
        {
            case "Overview":
                CurrentPageTitle = "仪表板";
                CurrentPage = CreateDashboardPage();
                break;
            case "Patents":
                // A filter of another type adds no suffix, and the view receives null. For
                // example, a FeeFilter passed with "Patents" gives the title 专利 and an unfiltered
                // patent list.
                CurrentPageTitle = "专利" + (filter is PatentFilter pf ? pf.标题后缀 : "");
                CurrentPage = CreatePatentsPage(filter as PatentFilter);
                break;
            case "NoticeImport":
                CurrentPageTitle = "通知书";
                CurrentPage = CreateNoticeImportPage();
                break;
            case "NoticeFees":
                CurrentPageTitle = "费用明细" + (filter is FeeFilter ff ? ff.标题后缀 : "");
                CurrentPage = CreateFeePage(filter as FeeFilter);
                break;
            case "Applicants":
                CurrentPageTitle = "专利权利人";
                CurrentPage = CreateApplicantsPage();
                break;
            case "Inventors":
                CurrentPageTitle = "发明（设计）人";
                CurrentPage = CreateInventorPage();
                break;
            case "AgencyChanges":
                CurrentPageTitle = "代理机构/代理师";
                CurrentPage = CreateAgencyChangePage();
                break;
            case "CitizenIDs":
                CurrentPageTitle = "身份证号";
                CurrentPage = CreateCitizenIdPage();
                break;
            case "Annuities":
                CurrentPageTitle = "缴费年度";
                CurrentPage = CreateAnnuitiesPage();
                break;
            case "RightsHolders":
                CurrentPageTitle = "权利人管理";
                CurrentPage = CreateRightsHoldersPage();
                break;
            case "AgencyMaster":
                CurrentPageTitle = "代理机构管理";
                CurrentPage = CreateAgencyMasterPage();
                break;
            case "PaymentOrders":
                CurrentPageTitle = "缴费订单";
                CurrentPage = CreatePaymentOrdersPage();
                break;
            case "Receipts":
                CurrentPageTitle = "收据";
                CurrentPage = CreateReceiptsPage();
                break;
            case "UnpaidAnnuity":
                CurrentPageTitle = "应缴年费" + (filter is UnpaidFilter uf ? uf.标题后缀 : "");
                CurrentPage = CreateUnpaidAnnuityPage(filter as UnpaidFilter);
                break;
            case "MissingReceipts":
                CurrentPageTitle = "缺少收据的缴费记录";
                CurrentPage = CreateMissingReceiptsPage();
                break;
            case "Statistics":
                CurrentPageTitle = "统计" + (filter is StatsFilter sf ? sf.标题后缀 : "");
                CurrentPage = CreateStatisticsPage(filter as StatsFilter);
                break;
            case "Prices":
                CurrentPageTitle = "年费价格";
                CurrentPage = CreatePricesPage();
                break;
            case "UserInfo":
                CurrentPageTitle = "设置";
                CurrentPage = CreateUserInfoPage();
                break;
            // Any unrecognised tag shows the dashboard, while CurrentTag still holds that tag.
            default:
                CurrentPageTitle = "仪表板";
                CurrentPage = CreateDashboardPage();
                break;
        }
    }

    /// <summary>
    /// Each factory returns a new instance on every call; none keeps a reference.
    /// </summary>
    private object? CreateDashboardPage() => new DashboardView();
    private object? CreateNoticeImportPage() => new NoticeImportView();
    private object? CreatePatentsPage(PatentFilter? filter) => new PatentListView(filter);
    private object CreateFeePage(FeeFilter? filter) => new FeeListView(filter);
    private object CreateApplicantsPage() => new ApplicantListView();
    private object CreateInventorPage() => new InventorListView();
    private object CreateAgencyChangePage() => new AgencyChangeListView();
    private object CreateCitizenIdPage() => new CitizenIdListView();
    private object CreateRightsHoldersPage() => new RightsHolderListView();
    private object CreateAgencyMasterPage() => new AgencyMasterView();
    private object CreateAnnuitiesPage() => new AnnuityListView();
    private object CreatePaymentOrdersPage() => new PaymentOrderListView();
    private object CreateReceiptsPage() => new ReceiptListView();
    private object CreateStatisticsPage(StatsFilter? filter) => new StatisticsView(filter);
    private object CreateUnpaidAnnuityPage(UnpaidFilter? filter) => new UnpaidAnnuityListView(filter);
    private object CreateMissingReceiptsPage() => new MissingReceiptsView();
    private object CreatePricesPage() => new PriceListView();
    private object CreateUserInfoPage() => new UserInfoView();
}
