using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.Services;
