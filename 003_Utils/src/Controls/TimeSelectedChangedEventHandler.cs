/*
 * Delegate signature for handlers that take the sender and a TimeSelectedChangedRoutedEventArgs.
 */
namespace Utils.Controls
{
    public delegate void TimeSelectedChangedEventHandler(object sender, TimeSelectedChangedRoutedEventArgs e);
}
