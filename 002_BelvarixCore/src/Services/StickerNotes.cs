namespace Belvarix.Core.Services;
