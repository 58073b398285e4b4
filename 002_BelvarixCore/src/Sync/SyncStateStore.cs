using System.Text.Json;
using Belvarix.Core.Model;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Sync;
