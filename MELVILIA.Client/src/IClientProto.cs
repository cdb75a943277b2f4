/*
 * Declares a contract for starting, adding to and ending protocol text.
 */
namespace MELVILIA.Client
{
	public interface IClientProto
{
		void AddProtoString(string text, int impRes);
		void StartWriteProto(string text);
		void EndWriteProto(string text);
	}
}
