using System.Security.Cryptography;

namespace LiveCaptionsTranslator.utils;
