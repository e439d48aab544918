// Stand-in for the MSXML2 type library, which can't be had here: only the member that
// TIServicePlugin calls.
namespace MSXML2
{
	public interface IXMLDOMElement
	{
		void setAttribute(string name, object value);
	}
}
