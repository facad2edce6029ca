/*
 * Declares three view-model classes deriving from ObservableObject. None defines its own members.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CnPatentManager.Models;
using CnPatentManager.Services;

namespace CnPatentManager.ViewModels;

public class PatentListViewModel : ObservableObject
{
}

public class ApplicantViewModel : ObservableObject
{
}

public class AnnuityViewModel : ObservableObject
{
}
