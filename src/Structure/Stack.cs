/*
 * Implements a last-in, first-out stack over an OrderedDictionary whose index 0 is the top: Push
 * inserts there, First reads there, and Pop reads and then removes there. For example, pushing a
 * and then b gives [b, a], so Pop returns b.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
namespace Talravan.Structure
{
    /// <summary>
    /// 堆栈结构
    /// </summary>
    public class Stack
    {
        private OrderedDictionary nodes = new OrderedDictionary();
        /// <summary>
        /// 获得栈顶的元素
        /// </summary>
        public object First 
        {
            get 
            {
                if (Empty)
                {
                    return null;
                }

                return nodes[0];
                
            }
        }
        /// <summary>
        /// 栈是否为空
        /// </summary>
        public bool Empty 
        { 
            get 
            {
                if (nodes.Count == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// 弹出元素（先进后出）
        /// </summary>
        /// <returns>返回第一个元素</returns>
        public object Pop()
        {
            if (First == null)
            {
                // Popping an empty stack throws instead of returning null.
                throw new Exception("不能取出空栈");
            }
            object o = nodes[0];
            nodes.RemoveAt(0);
            return o;
            
        }
        /// <summary>
        /// 插入元素（后进先出）
        /// </summary>
        /// <param name="o">元素</param>
        public void Push(object o)
        {
            // Each element gets a new object as its key, so keys never collide and the same value
            // can be pushed more than once.
            nodes.Insert(0,new object(),o);
            
        }
    }
}
