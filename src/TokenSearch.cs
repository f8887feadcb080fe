/*
 * Finds top-level keys in a token list shaped like an object literal and reads what follows them.
 * IndexOfTokenValue tracks bracket depth and treats the first string or literal at depth 1, at the
 * start or after a comma, as a key. The other two methods start from that index: one returns the
 * braced block after the key, the other the first string or literal after its colon.
 */
using System;
using System.Collections.Generic;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp.Helper;

class TokenSearch
{
   public static List<TokenInfo> ExtractBracedTokens(List<TokenInfo> tokens, string key)
   {
      int openIndex = -1;
      int closeIndex = -1;
      int depth = 0;
      int start = IndexOfTokenValue(tokens, key);
      if (start == -1)
      {
         return null;
      }

      // The first open brace after the key starts the block. For `"a" : { { } }` the depth goes 1,
      // 2, 1, and the second close brace ends the range, which includes both outer braces.
      for (int index = start; index < tokens.Count; index++)
      {
         TokenInfo token = tokens[index];

         if (openIndex == -1)
         {
            if (token.Kind == SyntaxKind.OpenBraceToken)
            {
               openIndex = index;
               depth++;
            }
         }
         else if (closeIndex == -1)
         {
            if (token.Kind == SyntaxKind.OpenBraceToken)
            {
               depth++;
            }
            else if (token.Kind == SyntaxKind.CloseBraceToken)
            {
               // A depth above 1 means a nested block is closing. At depth 1 this is the matching
               // close brace.
               if (depth > 1)
               {
                  depth--;
               }
               else
               {
                  closeIndex = index;
                  break;
               }
            }
         }
      }

      // Reached when no brace follows the key or the braces are unbalanced.
      if ((openIndex == -1) || (closeIndex == -1))
      {
         return null;
      }

      return tokens.GetRange(openIndex, closeIndex - openIndex + 1);
   }

   public static string FindStringValue(List<TokenInfo> tokens, string key)
   {
      int start = IndexOfTokenValue(tokens, key);
      if (start == -1)
      {
         return null;
      }

      bool beforeColon = true;
      string value = null;

      for (int index = start; index < tokens.Count; index++)
      {
         TokenInfo token = tokens[index];
         // Any bracket stops the scan, so an object, array or parenthesised value yields null
         // rather than a token from inside it.
         if (token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenBracketToken
            || token.Kind == SyntaxKind.OpenParenToken || token.Kind == SyntaxKind.CloseBraceToken
            || token.Kind == SyntaxKind.CloseBracketToken || token.Kind == SyntaxKind.CloseParenToken)
         {
            break;
         }

         if (beforeColon)
         {
            if (token.Kind == SyntaxKind.ColonToken)
            {
               beforeColon = false;
            }
            continue;
         }

         if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
         {
            value = token.Value;
            break;
         }
      }

      return value;
   }

   public static int IndexOfTokenValue(List<TokenInfo> tokens, string key)
   {
      int foundIndex = -1;
      int depth = 0;
      bool keyRead = false;
      for (int index = 0; index < tokens.Count; index++)
      {
         TokenInfo token = tokens[index];

         // A string token does not change depth, so testing it before the depth update is sound.
         if (depth == 1 && !keyRead && (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal))
         {
            if (token.Value == key)
            {
               // There is no break, so a later duplicate key replaces an earlier match.
               foundIndex = index;
            }

            keyRead = true;
            continue;
         }

         // Commas inside nested values sit at a deeper depth and do not reset the key state.
         if (depth == 1 && keyRead && token.Kind == SyntaxKind.CommaToken)
         {
            keyRead = false;
            continue;
         }

         if (token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenBracketToken || token.Kind == SyntaxKind.OpenParenToken)
         {
            depth++;
         }
         else if (token.Kind == SyntaxKind.CloseBraceToken || token.Kind == SyntaxKind.CloseBracketToken || token.Kind == SyntaxKind.CloseParenToken)
         {
            depth--;
         }
      }

      return foundIndex;
   }
}
