/*
 * The block library's saved settings; History holds the paths of the families placed, newest first.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Blocks
{
    public class BlocksSettings
    {
        public List<string> History { get; set; } = new List<string>();
    }
}
