/*
 * Platform service contract for showing a share prompt with a title, a message and a file path,
 * completed asynchronously.
 */
using System.Threading.Tasks;

namespace CarInfo.Platform
{
    public interface IShare
    {
        Task Show(string title, string message, string filePath);
    }
}
