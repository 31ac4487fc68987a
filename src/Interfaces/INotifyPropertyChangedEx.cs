using System.ComponentModel;

namespace Agilent.CommandExpert.Common.Interfaces
{
public delegate void PropertyChangedExEventHandler(object sender, PropertyChangedExEventArgs e);

/// <summary>
/// Adds PropertyChangedEx, whose args type is PropertyChangedExEventArgs, next to the standard
/// PropertyChanged event.
/// </summary>
public interface INotifyPropertyChangedEx : INotifyPropertyChanged
{
//  Summary:
//      Occurs when a property value changes.
event PropertyChangedExEventHandler PropertyChangedEx;

}
}
