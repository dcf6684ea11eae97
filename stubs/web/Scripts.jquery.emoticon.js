/*
 * Stand-in for the jQuery emoticon plugin, which no package registry serves. The chat's own
 * scripts call nothing of it (emoticons.js turns emoticons into images), so it holds nothing.
 */
