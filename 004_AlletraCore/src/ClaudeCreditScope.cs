namespace Alletra.Core;
