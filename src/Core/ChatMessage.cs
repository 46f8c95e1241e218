/*
 * One chat message: role, text and image paths, as public fields.
 */
using System.Collections.Generic;

namespace InventorKI.AddIn.Core
{
    public class ChatMessage
    {
        public string Role;
        public string Text;
        public List<string> ImagePaths;
    }
}
