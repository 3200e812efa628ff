/*
 * A Dock tool view model whose empty constructor adds nothing to the base Tool.
 */
using Dock.Model.Mvvm.Controls;
using elvezo.Model;
using System.IO.Compression;
using System.Security.Cryptography;

namespace elvezo.ViewModels.Tools;
public class TopBarViewModel : Tool
{
    public TopBarViewModel()
    {
    } 
}
